/*
 * Prism module that, when initialized, registers the AccessManagerUI view with the region named
 * MainRegion through the injected region manager, so the view appears there.
 */
using Dalladex.S2Connector.Views;
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.Regions;

namespace Dalladex.S2Connector
{
    class S2Module : IModule
    {
        private readonly IRegionManager _regionManager;

        public S2Module(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public void Initialize()
        {
            _regionManager.RegisterViewWithRegion("MainRegion", typeof(AccessManagerUI));
        }
    }
}
