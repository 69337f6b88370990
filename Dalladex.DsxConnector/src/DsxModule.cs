/*
 * Module that, once initialized, registers the AccessManagerUI view with the region named
 * "MainRegion" through the injected region manager.
 */
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.Regions;
using Dalladex.DsxConnector.Views;


namespace Dalladex.DsxConnector
{
    internal class DsxModule : IModule
    {
        private readonly IRegionManager _regionManager;

        public DsxModule(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public void Initialize()
        {
            _regionManager.RegisterViewWithRegion("MainRegion", typeof(AccessManagerUI));
        }
    }
}
