/*
 * Static helpers for the bootstrapper: checking the registry for a product's uninstall entry,
 * resolving an install folder that really exists (swapping the 32-bit and 64-bit Program Files
 * roots if needed), and starting an executable from it. LaunchProduct relies on GetLaunchablePath
 * and logs failures instead of throwing them.
 */
using Minotec.Bootstrapper.Model;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Minotec.Bootstrapper
{
    class Utilities
    {
        /// <summary>
        /// True when an UninstallString value exists under the guid's Uninstall key in either the
        /// native or the Wow6432Node view; a null or empty guid returns false without a registry
        /// read.
        /// </summary>
        public static bool LegacyInstallShieldFound(string guid)
        {
            if (String.IsNullOrEmpty(guid))
                return false;

            var regKeyApp32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;
            var regKeyApp64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;

            // Registry.GetValue returns null for a missing key, so an absent entry reaches the
            // empty check instead of throwing.
            var uninstall32 = (String)Registry.GetValue(regKeyApp32, "UninstallString", null);
            var uninstall64 = (String)Registry.GetValue(regKeyApp64, "UninstallString", null);

            if (!String.IsNullOrEmpty(uninstall32) || !String.IsNullOrEmpty(uninstall64))
                return true;

            return false;
        }

        // Finds an existing folder for the install path, also trying
        // the other Program Files folder if the registry path does not exist
        public static String GetLaunchablePath(string installPath)
        {
            // The trailing separator lets LaunchProduct append the executable name directly.
            string possiblePath = installPath + Path.DirectorySeparatorChar;
            

            // Trust the registry in most cases
            if (Directory.Exists(possiblePath))
            {
                return possiblePath;
            }

            // Check and flip between 32 bit and 64 bit Program Files also
            var programFiles64 = Environment.GetEnvironmentVariable("ProgramW6432");
            var programFiles32 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            // Without both roots no swap can be built.
            if (String.IsNullOrEmpty(programFiles64) || String.IsNullOrEmpty(programFiles32))
            {
                return null;
            }

            // For a path already under the x86 root this swap yields a nonexistent "... (x86)
            // (x86)" folder, because the 64-bit root is a prefix of it, so the second swap handles
            // that case.
            var flippedPath = possiblePath.Replace(programFiles64, programFiles32);
            if (Directory.Exists(flippedPath))
            {
                return flippedPath;
            }

            flippedPath = possiblePath.Replace(programFiles32, programFiles64);
            if (Directory.Exists(flippedPath))
            {
                return flippedPath;
            }

            return null;
        }


        // This is a helper method for all launch buttons on the screen
        public static void LaunchProduct(string installPath, string executable)
        {
            try
            {
                string path = Utilities.GetLaunchablePath(installPath);
                // An unresolved folder or an empty executable means nothing is started.
                if (!String.IsNullOrEmpty(path) && !String.IsNullOrEmpty(executable))
                {
                    var launchProcess = new Process();
                    launchProcess.StartInfo.FileName = path + executable;
                    launchProcess.StartInfo.WorkingDirectory = path;
                    launchProcess.StartInfo.CreateNoWindow = true;
                    launchProcess.Start();
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged; callers get no sign of the failure.
                MinotecBootstrapper.Model.LogMessage("Exception in CommandLaunch: " + ex.StackTrace);
            }
        }
    }
}
