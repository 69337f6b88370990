// Stand-in for Microsoft.Practices.Composite.UnityExtensions: the bootstrapper that builds the
// container, creates the shell, loads the catalog's modules and fills the shell's regions. The
// container itself is the served Unity package.
using System;
using System.Windows;
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.Regions;
using Unity;

namespace Microsoft.Practices.Composite.UnityExtensions
{
    public abstract class UnityBootstrapper
    {
        public IUnityContainer Container { get; private set; }

        protected abstract DependencyObject CreateShell();

        protected virtual IModuleCatalog GetModuleCatalog()
        {
            return new ModuleCatalog();
        }

        public void Run()
        {
            Container = new UnityContainer();
            var regionManager = new RegionManager();
            Container.RegisterInstance<IRegionManager>(regionManager);

            IModuleCatalog catalog = GetModuleCatalog();
            DependencyObject shell = CreateShell();

            foreach (ModuleInfo moduleInfo in catalog.Modules)
            {
                Type moduleType = Type.GetType(moduleInfo.ModuleType, true);
                ((IModule)Container.Resolve(moduleType)).Initialize();
            }

            if (shell != null)
                regionManager.FillRegions(shell, viewType => Container.Resolve(viewType));
        }
    }

    /// <summary>
    /// The generic Resolve the bootstrapper's subclasses call on Container.
    /// </summary>
    public static class UnityContainerHelper
    {
        public static T Resolve<T>(this IUnityContainer container)
        {
            return (T)container.Resolve(typeof(T), null);
        }
    }
}
