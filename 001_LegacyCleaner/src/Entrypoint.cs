/*
 * Removes an InstallShield-based program that is identified by the GUID of its Uninstall registry
 * key. Main checks the arguments, then SearchRegistry reads that key's UninstallString. If the key
 * is found, any named processes are killed and Remove runs the uninstaller silently. Remove first
 * writes a setup.iss response file next to the uninstaller, then passes it with /s /f1. The
 * uninstaller's exit code becomes the program's exit code, with reboot-required turned into 0. Log
 * output only appears after Main sets Verbose.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LegacyCleaner
{
  public class Entrypoint
  {
    private const int RebootRequired = 3010;  //https://msdn.microsoft.com/en-us/library/aa367461(v=vs.85).aspx
    /// <summary>
    /// Returned by Remove when any exception occurs while parsing the string, writing the file or
    /// running the process.
    /// </summary>
    private const int RemoveFailed = 195935983;

    public static bool Verbose { get; set; }

    /// <summary>
    /// Builds the response-file lines that script the maintenance dialogs for a silent run. Every
    /// dialog section is keyed by the given GUID.
    /// </summary>
    private static string[] AnswerFile(string guid) => new[] {
      "[InstallShield Silent]",
      "Version=v7.00",
      "File=Response File",
      "[File Transfer]",
      "OverwrittenReadOnly=NoToAll",
      $"[{guid}-DlgOrder]",
      $"Dlg0={guid}-SdWelcomeMaint-0",
      "Count=3",
      $"Dlg1={guid}-MessageBox-0",
      $"Dlg2={guid}-SdFinishReboot-0",
      $"[{guid}-SdWelcomeMaint-0]",
      "Result=303",
      $"[{guid}-MessageBox-0]",
      "Result=6",
      "[Application]",
      $"[{guid}-SdFinishReboot-0]",
      "Result=1",
      "BootOption=0",
    };

    /// <summary>
    /// Compares with Equals, so matching is exact and case-sensitive; a null entry in the array
    /// would throw.
    /// </summary>
    private static bool ContainsElement(object[] array, object element)
    {
      foreach (object item in array)
        if (item.Equals(element))
          return true;

      return false;
    }
    /// <summary>
    /// Each brace is optional on its own, so "{", "}" or neither around the 8-4-4-4-12 hex groups
    /// all match.
    /// </summary>
    private static bool IsGuid(string candidate) =>
      candidate != null && new Regex("^(\\{){0,1}[0-9a-fA-F]{8}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{12}(\\}){0,1}$", RegexOptions.Compiled).IsMatch(candidate);

    private static void Log(string message)
    {
      if (Verbose)
        Console.WriteLine($" {DateTime.Now} {message}");
    }

    private static int Main(string[] args)
    {
      #region Option Flags  

      //Usage
      if (args.Length < 1 || ContainsElement(args, "/?"))
      {
        Usage();
        return 0;
      }
      //Verbose logging
      if (ContainsElement(args, "/verbose"))
      {
        Console.WriteLine();
        Verbose = true;
      }

      #endregion //Option Flags

      string guid = args[0];
      if (!IsGuid(guid))
      {
        Console.WriteLine($"\n Not Valid GUID: \"{guid}\"");
        Usage();
        return 0;
      }

      string processesToStop = null;
      // The second argument is taken as the process list unless it contains "verbose", so "GUID
      // /verbose" does not kill a process named "/verbose".
      if (args.Length > 1 && !args[1].Contains("verbose"))
      {
        processesToStop = args[1];
        Log($"Process names: {processesToStop}");
      }

      string regValue = SearchRegistry(guid);
      if (!string.IsNullOrEmpty(regValue))
      {
        if (!string.IsNullOrEmpty(processesToStop))
          StopProcessesContaining(processesToStop.Split(','));

        int exitCode = Remove(regValue, guid);
        Log($"Exit Code: {exitCode}");
        return exitCode;
      }
      else
      {
        Log("No Legacy Installers Found");
        Log("Exit Code: 0");
      }
      return 0;
    }

    private static int Remove(string uninstallString, string guid)
    {
      int index, exitCode = 0;
      string processPath, arguments, path;

      try
      {
        // For "C:\App\setup.exe" with quotes, the index lands just after "C:\App\", so dir is the
        // opening quote plus "C:\App\".
        index = uninstallString.LastIndexOf('\\') + 1;

        string dir = uninstallString.Substring(0, index);
        //Get only the path to the file
        processPath = dir + uninstallString.Substring(index, uninstallString.LastIndexOf('"') - index) + '"';
        path = $"{dir}setup.iss\"";

        arguments = $"/s /f1{path}";


        Log("Registry Values Parsed");

        // The quotes are kept in the /f1 argument but stripped here so File.WriteAllLines gets a
        // plain path.
        string target = path.Trim('"');
        File.WriteAllLines(target, AnswerFile(guid));

        Log("Macro Written");

        exitCode = StartProcess(processPath.Trim('"'), arguments);

        Log($"Process Returned: {exitCode}");

        // return 0 on RebootRequired so MDT does not later think Error Occured. 
        exitCode = exitCode == RebootRequired ? 0 : exitCode;
      }
      catch (Exception ex)
      {
        Log($"Remove Failed:\n\t{ex.Message}");
        return RemoveFailed;
      }
      return exitCode;
    }

    private static string SearchRegistry(string guid)
    {
      Log("Searching Registry");

      string _64bitVal = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{guid}";
      string _32bitVal = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{guid}";

      // The key without Wow6432Node is checked first, and its value wins if both keys exist.
      // GetValue returns null when the key is missing.
      string _32Path = (string)Registry.GetValue(_64bitVal, "UninstallString", null);
      string _64Path = (string)Registry.GetValue(_32bitVal, "UninstallString", null);

      Log("Registry Searched");
      if (!string.IsNullOrEmpty(_32Path))
      {
        Log("x86 Legacy Installer Found");
        return _32Path;
      }
      else if (!string.IsNullOrEmpty(_64Path))
      {
        Log("x64 Legacy Installer Found");
        return _64Path;
      }
      return null;
    }

    private static int StartProcess(string fileName, string arguments)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo()
      {
        FileName = fileName,
        Arguments = arguments,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
      };
      using (Process p = Process.Start(startInfo))
      {
        Log("Process Start");

        // Waits at most 30 minutes, which is 1,800,000 ms, for the uninstaller to exit.
        p.WaitForExit(30 * 60 * 1000);
        
        Log("Process End");
        return p.ExitCode;
      }
    }

    private static void StopProcessesContaining(params string[] names)
    {
      int foundCount = 0;
      int stoppedCount = 0;
      var processesToStop = new List<Process>();

      foreach (var p in Process.GetProcesses())
        foreach (string name in names)
        {
          // ProcessName has no extension, so "Test.exe" is cut to "Test" before the
          // case-insensitive comparison.
          string bareName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
          if (p.ProcessName.Equals(bareName, StringComparison.OrdinalIgnoreCase))
          {
            // A process that matches two listed names is added and counted twice.
            processesToStop.Add(p);
            foundCount++;
          }
        }

      // Each Kill is tried on its own, so one failure does not stop the rest. The summary then
      // shows stopped out of found.
      foreach (var p in processesToStop)
      {
        try
        {
          Log($"Stopping process: {p.ProcessName}");
          p.Kill();
          stoppedCount++;
        }
        catch (Exception ex)
        {
          Log($"Stopping processes failed:\n\t{ex.Message}");
        }
      }

      string message = foundCount != 0 ? $"Stopped {stoppedCount}/{foundCount} processes"
        : "Found no processes to stop";

      Log(message);
    }

    private static void Usage()
    {
      Console.WriteLine("\n Usage:");
      Console.WriteLine(" LegacyCleaner.exe <GUID>");
      Console.WriteLine(" Optional: <Process names> (Comma separeted list e.g. \"Test.exe,More Test.exe\")");
      Console.WriteLine(" Optional: /verbose");
    }
  }
}
