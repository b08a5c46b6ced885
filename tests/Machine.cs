/*
 * The static constructor points MONO_REGISTRY_PATH at a fresh temp folder, so registry writes made
 * here land in a throwaway registry, and processes started afterwards inherit that variable and
 * read the same one. The helpers create unique temp folders, write UninstallString values, create
 * executable shell scripts, and run a process to completion while collecting its standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Tests
{
    // A temporary Mono registry and the processes the tests start
    static class Machine
    {
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string Wow6432Uninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        static Machine()
        {
            // This runs before any Registry call made through this class, since every member here
            // first triggers the static constructor.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempFolder());
        }

        public static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public static void Register(string key, string uninstallString)
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("UninstallString", uninstallString);
                // Flush writes the value to disk at once, so a separately started process can read
                // it.
                entry.Flush();
            }
        }

        public static void WriteScript(string folder, string name, string body)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // chmod +x lets the script run through its #!/bin/sh line even though its name ends in
            // .exe.
            Run("chmod", $"+x \"{path}\"", out _);
        }

        public static string Run(string fileName, string arguments, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a child that fills the pipe
                // cannot block both sides; only stdout is redirected, so stderr is not in the
                // returned text.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }
    }
}
