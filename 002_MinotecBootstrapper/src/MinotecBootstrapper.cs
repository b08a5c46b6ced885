/*
 * Burn creates this class through the assembly attribute; its Run stores a model wrapping the
 * application in the static Model property, then quits the engine with exit code 0.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Minotec.Bootstrapper.Model;

[assembly: BootstrapperApplication(typeof(Minotec.Bootstrapper.MinotecBootstrapper))]

namespace Minotec.Bootstrapper
{
    // The bootstrapper application that Burn creates
    public class MinotecBootstrapper : BootstrapperApplication
    {
        public static BootstrapperApplicationModel Model { get; private set; }

        protected override void Run()
        {
            Model = new BootstrapperApplicationModel(this);
            Engine.Quit(0);
        }
    }
}
