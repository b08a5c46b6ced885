/*
 * Keeps the bootstrapper application it was built with and passes each LogMessage text on to that
 * application's engine at the Standard log level.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Minotec.Bootstrapper.Model
{
    public class BootstrapperApplicationModel
    {
        private readonly BootstrapperApplication bootstrapperApplication;

        public BootstrapperApplicationModel(BootstrapperApplication bootstrapperApplication)
        {
            this.bootstrapperApplication = bootstrapperApplication;
        }

        public void LogMessage(string message)
        {
            bootstrapperApplication.Engine.Log(LogLevel.Standard, message);
        }
    }
}
