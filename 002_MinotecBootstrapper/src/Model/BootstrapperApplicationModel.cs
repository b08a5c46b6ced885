using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Minotec.Bootstrapper.Model
{
    public class BootstrapperApplicationModel
    {
        public BootstrapperApplicationModel(BootstrapperApplication bootstrapperApplication)
        {
            BootstrapperApplication = bootstrapperApplication;
        }

        public BootstrapperApplication BootstrapperApplication { get; private set; }

        public void LogMessage(string message)
        {
            BootstrapperApplication.Engine.Log(LogLevel.Standard, message);
        }
    }
}
