/*
 * Builds the application's shell and module catalog. The shell window is resolved from the Unity
 * container and shown. The catalog holds one connector module, chosen by the first command-line
 * argument. That argument is read as an integer, cast to AcsTypes and turned into a name by
 * Utilities.GetAcsName. A null or empty name shuts the application down and leaves the catalog
 * empty.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.UnityExtensions;
using Dalladex.AccessManager.Views;
using Dalladex.AccessConnector.Base;


namespace Dalladex.AccessManager
{
    class Bootstrapper : UnityBootstrapper
    {
        protected override DependencyObject CreateShell()
        {
            // Resolving through the container supplies Shell's IRegionManager constructor
            // argument.
            var shell = Container.Resolve<Shell>();
            shell.ShowView();
            return shell;
        }

        protected override IModuleCatalog GetModuleCatalog()
        {

            var catalog = new ModuleCatalog();

            var acsType = GetAcsTypeFromCommandLine();
            var acsName = Utilities.GetAcsName(acsType);

            if (string.IsNullOrEmpty(acsName))
            {
                 // Shutdown is queued rather than immediate, so the method still returns a
                 // catalog, left without modules.
                 Application.Current.Shutdown();
                 return catalog;
            }


            // The module type string is built from the name, e.g. "X" gives
            // "Dalladex.XConnector.XModule, telnerenXConnector", so connector assemblies must
            // follow that naming.
            catalog.AddModule(new ModuleInfo { InitializationMode = InitializationMode.WhenAvailable,
                ModuleName = acsName, ModuleType = "Dalladex." + acsName + "Connector." + acsName + "Module, telneren" + acsName + "Connector" });

            return catalog;
        }


      
        private static AcsTypes GetAcsTypeFromCommandLine()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                //first arg is exec name, so there always be at least 1
                return (AcsTypes)Convert.ToInt32(args.Count() > 1 ? args[1] : string.Empty);
            }
            catch 
            {
                return AcsTypes.Unknown;
            }
          
        }
     
       
    }
}
