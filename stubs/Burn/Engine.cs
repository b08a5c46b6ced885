// Stand-in for WiX Burn, the native Windows engine that hosts a bootstrapper application
// and does not run here. It creates the application named by BootstrapperCore.config,
// starts it, writes what it logs to the console and ends with the exit code it quits with.
using System;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class Engine : IBootstrapperEngine
    {
        private readonly ManualResetEvent quit = new ManualResetEvent(false);
        private int exitCode;

        public static int Main()
        {
            return new Engine().Run();
        }

        public int Run()
        {
            var command = new Command();
            // This stub passes a Command left at its defaults, whereas Burn fills it with the
            // launch action, display mode and command line.
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(this, ref command);
            application.OnStartup();
            quit.WaitOne();
            return exitCode;
        }

        public void Log(LogLevel level, string message)
        {
            Console.WriteLine($"{level}: {message}");
        }

        public void Quit(int exitCode)
        {
            this.exitCode = exitCode;
            quit.Set();
        }

        /// <summary>
        /// Each of these engine calls throws NotSupportedException in this stub, while Burn itself
        /// carries them out (package counts, variables, detect, plan, apply and the rest).
        /// </summary>
        void IBootstrapperEngine.GetPackageCount(out int count) => throw new NotSupportedException();
        int IBootstrapperEngine.GetVariableNumeric(string name, out long value) => throw new NotSupportedException();
        int IBootstrapperEngine.GetVariableString(string name, IntPtr value, ref int length) => throw new NotSupportedException();
        int IBootstrapperEngine.GetVariableVersion(string name, out long value) => throw new NotSupportedException();
        int IBootstrapperEngine.FormatString(string input, StringBuilder output, ref int length) => throw new NotSupportedException();
        int IBootstrapperEngine.EscapeString(string input, StringBuilder output, ref int length) => throw new NotSupportedException();
        void IBootstrapperEngine.EvaluateCondition(string condition, out bool value) => throw new NotSupportedException();
        void IBootstrapperEngine.SendEmbeddedError(int errorCode, string message, int uiHint, out int result) => throw new NotSupportedException();
        void IBootstrapperEngine.SendEmbeddedProgress(int progressPercentage, int overallPercentage, out int result) => throw new NotSupportedException();
        void IBootstrapperEngine.SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash, int hashLength) => throw new NotSupportedException();
        void IBootstrapperEngine.SetLocalSource(string packageOrContainerId, string payloadId, string path) => throw new NotSupportedException();
        void IBootstrapperEngine.SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password) => throw new NotSupportedException();
        void IBootstrapperEngine.SetVariableNumeric(string name, long value) => throw new NotSupportedException();
        void IBootstrapperEngine.SetVariableString(string name, IntPtr value) => throw new NotSupportedException();
        void IBootstrapperEngine.SetVariableVersion(string name, long value) => throw new NotSupportedException();
        void IBootstrapperEngine.CloseSplashScreen() => throw new NotSupportedException();
        void IBootstrapperEngine.Detect(IntPtr hwndParent) => throw new NotSupportedException();
        void IBootstrapperEngine.Plan(LaunchAction action) => throw new NotSupportedException();
        int IBootstrapperEngine.Elevate(IntPtr hwndParent) => throw new NotSupportedException();
        void IBootstrapperEngine.Apply(IntPtr hwndParent) => throw new NotSupportedException();
        void IBootstrapperEngine.LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdle) => throw new NotSupportedException();
    }
}
