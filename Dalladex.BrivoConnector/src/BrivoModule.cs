/*
 * Registers the AccessManagerUI view with the region named MainRegion when the modular application
 * initializes this module, using the region manager it is constructed with.
 */
using Dalladex.BrivoConnector.Views;
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.Regions;
namespace Dalladex.BrivoConnector
{
    public class BrivoModule : IModule
    {
        private readonly IRegionManager _regionManager;

        public BrivoModule(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public void Initialize()
        {
            _regionManager.RegisterViewWithRegion("MainRegion", typeof(AccessManagerUI));
        }
    }
}
