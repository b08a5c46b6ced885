/*
 * Runs LegacyCleaner.exe under mono as a separate process against the temporary registry set up by
 * Machine, then checks its console output and exit code. Each fake legacy product is a shell
 * script named setup.exe, registered as an uninstall string. The script records the arguments it
 * received and exits with 7, so the test can trace both how the cleaner invoked it and the exit
 * code it reports. The cases cover usage text, a missing entry, stopping named processes before
 * removal, an entry found only under Wow6432Node, and an unquoted uninstall string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class LegacyCleanerTests
    {
        static string LegacyCleaner(string arguments) => LegacyCleaner(arguments, out _);

        /// <summary>
        /// Calling Machine.Run triggers Machine's static constructor, so the child mono process
        /// inherits the same MONO_REGISTRY_PATH as the entries registered here.
        /// </summary>
        static string LegacyCleaner(string arguments, out int exitCode) =>
            Machine.Run("mono", $"LegacyCleaner.exe {arguments}", out exitCode);

        // A legacy product whose setup.exe writes its arguments to a file and exits with 7
        static string InstallProduct(string key, string guid)
        {
            string folder = Machine.TempFolder();
            Machine.WriteScript(folder, "setup.exe", "echo \"$*\" > \"${0%/*}/arguments\"; exit 7");
            // The quoted path joins folder and setup.exe with a backslash, and the removal test
            // reads the answer file from the same folder text plus \setup.iss.
            Machine.Register(key + guid, $"\"{folder}\\setup.exe\" -runfromtemp -l0x0409 -removeonly");
            return folder;
        }

        [Theory]
        [InlineData("")]
        [InlineData("/?")]
        [InlineData("not-a-guid")]
        public void UsageIsShownForNoArgumentsHelpOrANonGuid(string arguments)
        {
            string output = LegacyCleaner(arguments);

            Assert.Contains("LegacyCleaner.exe <GUID>", output);
            Assert.Equal(arguments == "not-a-guid", output.Contains("Not Valid GUID: \"not-a-guid\""));
        }

        [Fact]
        public void NoUninstallEntryIsReported()
        {
            // A freshly generated GUID has no entry under either uninstall key.
            string output = LegacyCleaner($"{Guid.NewGuid():B} /verbose");

            Assert.Contains("No Legacy Installers Found", output);
        }

        [Fact]
        public void RemovesTheProductStoppingItsProcesses()
        {
            string guid = $"{Guid.NewGuid():B}";
            string folder = InstallProduct(Machine.Uninstall, guid);
            // Two copies of /bin/sleep, named after the processes to stop, run for 60 seconds from
            // the product folder; the cleaner is given one name with .exe and one without, and
            // both must end.
            Process[] running = new[] { "lcstopa", "lcstopb" }.Select(name =>
            {
                File.Copy("/bin/sleep", Path.Combine(folder, name));
                return Process.Start(Path.Combine(folder, name), "60");
            }).ToArray();

            string output = LegacyCleaner($"{guid} lcstopa.exe,lcstopb /verbose", out int exitCode);

            // WaitForExit(5000) returning true shows each sleep was stopped long before its 60
            // seconds ran out.
            Assert.All(running, process => Assert.True(process.WaitForExit(5000)));
            Assert.Contains("Stopped 2/2 processes", output);
            string answerFile = folder + "\\setup.iss";
            // The answer file beside setup.exe must hold a SdWelcomeMaint entry keyed by the
            // product GUID, and setup.exe must be rerun with only /s and /f1 pointing at that
            // file, dropping the registered switches.
            Assert.Contains($"Dlg0={guid}-SdWelcomeMaint-0", File.ReadAllText(answerFile));
            Assert.Equal($"/s /f1{answerFile}", File.ReadAllText(Path.Combine(folder, "arguments")).TrimEnd('\n'));
            // The 7 comes from the fake setup.exe and must appear in the output and also as the
            // cleaner's own exit code.
            Assert.Contains("Exit Code: 7", output);
            Assert.Equal(7, exitCode);
        }

        [Fact]
        public void FindsAnEntryOnlyUnderWow6432Node()
        {
            string guid = $"{Guid.NewGuid():B}";
            string folder = InstallProduct(Machine.Wow6432Uninstall, guid);

            string output = LegacyCleaner($"{guid} /verbose");

            // Only the Wow6432Node key holds the entry, yet the cleaner must report it and run its
            // setup.exe, which the arguments file proves.
            Assert.Contains("x64 Legacy Installer Found", output);
            Assert.True(File.Exists(Path.Combine(folder, "arguments")));
        }

        [Fact]
        public void AnUninstallStringWithoutQuotesFailsTheRemoval()
        {
            string guid = $"{Guid.NewGuid():B}";
            Machine.Register(Machine.Uninstall + guid, @"C:\Product\setup.exe -removeonly");

            string output = LegacyCleaner($"{guid} /verbose", out int exitCode);

            Assert.Contains("Remove Failed", output);
            // The full value is expected in the output, while the process exit code is 195935983 &
            // 0xFF, which is 239.
            Assert.Contains("Exit Code: 195935983", output);
            Assert.Equal(195935983 & 0xFF, exitCode); // Unix keeps an exit code's low byte
        }
    }
}
