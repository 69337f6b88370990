/*
 * Registers the AccessManagerUI view with the "MainRegion" region when the composite application
 * initializes this module, using the region manager passed to the constructor.
 */
using System.Windows;
using Dalladex.AmagConnector.Views;
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.Regions;

namespace Dalladex.AmagConnector
{
    class AmagModule : IModule
    {
        private readonly IRegionManager _regionManager;

        public AmagModule(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public void Initialize()
        {
            _regionManager.RegisterViewWithRegion("MainRegion", typeof(AccessManagerUI));
        }
    }
}
