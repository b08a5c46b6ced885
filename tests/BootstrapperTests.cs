/*
 * Exercises the bootstrapper's Utilities against a temporary Mono registry, fresh temp folders and
 * environment variables prepared through Machine. The tests check four things: finding an
 * uninstall entry under either the 64-bit or the Wow6432Node key, mapping a path between the two
 * Program Files folders, launching a product executable inside its own folder, and logging a
 * failed launch. The last test runs the stub Burn engine first, which starts MinotecBootstrapper
 * and sets its static Model, before the failing launch is attempted.
 */
using System;
using System.IO;
using System.Threading;
using Minotec.Bootstrapper;
using Xunit;

namespace Tests
{
    public class BootstrapperTests
    {
        [Fact]
        public void LegacyInstallShieldFoundUnderEitherUninstallKey()
        {
            // The "B" format gives the braced GUID form used as uninstall key names; one GUID is
            // registered under each key so both lookups are exercised.
            string guid = $"{Guid.NewGuid():B}", wowGuid = $"{Guid.NewGuid():B}";
            Machine.Register(Machine.Uninstall + guid, "setup.exe");
            Machine.Register(Machine.Wow6432Uninstall + wowGuid, "setup.exe");

            Assert.True(Utilities.LegacyInstallShieldFound(guid));
            Assert.True(Utilities.LegacyInstallShieldFound(wowGuid));
            Assert.False(Utilities.LegacyInstallShieldFound($"{Guid.NewGuid():B}"));
            // An empty GUID must not match, even though the Uninstall prefix plus "" names the
            // parent key, which Register has already created.
            Assert.False(Utilities.LegacyInstallShieldFound(""));
        }

        [Fact]
        public void GetLaunchablePathFlipsBetweenProgramFilesFolders()
        {
            string programFiles = Machine.TempFolder(), programFilesX86 = Machine.TempFolder();
            // Both Program Files variables point at fresh temp folders, and only the x86 one gets
            // a Product subfolder, so the results show which folder was chosen.
            Environment.SetEnvironmentVariable("ProgramW6432", programFiles);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", programFilesX86);
            Directory.CreateDirectory(Path.Combine(programFilesX86, "Product"));

            // With programFiles=/tmp/A and x86=/tmp/B: /tmp/A exists and is expected back as
            // /tmp/A/, /tmp/A/Product is absent but /tmp/B/Product exists so the result flips to
            // /tmp/B/Product/, and Missing exists in neither folder, giving null.
            Assert.Equal(programFiles + "/", Utilities.GetLaunchablePath(programFiles));
            Assert.Equal(programFilesX86 + "/Product/", Utilities.GetLaunchablePath(programFiles + "/Product"));
            Assert.Null(Utilities.GetLaunchablePath(programFiles + "/Missing"));
        }

        [Fact]
        public void LaunchProductStartsTheExecutableInItsFolder()
        {
            string folder = Machine.TempFolder();
            // The fake product is a shell script that writes its working directory to "started",
            // so the test can see which folder it ran in.
            Machine.WriteScript(folder, "product.exe", "pwd > started");

            Utilities.LaunchProduct(folder, "product.exe");

            string started = Path.Combine(folder, "started");
            // The launch is not awaited, so this polls for up to 5 seconds until the file exists
            // and is non-empty; pwd ends its output with a newline, which is trimmed before
            // comparing.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started) != "", 5000));
            Assert.Equal(folder, File.ReadAllText(started).TrimEnd('\n'));
        }

        [Fact]
        public void LaunchFailureIsLoggedThroughTheBurnEngine()
        {
            // Console output is captured because the stub engine writes its log lines there; the
            // original writer is restored in finally even if something throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Equal(0, new Burn.Engine().Run());
                Utilities.LaunchProduct(Machine.TempFolder(), "missing.exe");
            }
            finally
            {
                Console.SetOut(console);
            }

            // The "Standard: " prefix comes from the stub engine formatting each line as level,
            // colon, message.
            Assert.Contains("Standard: Exception in CommandLaunch", log.ToString());
        }
    }
}
