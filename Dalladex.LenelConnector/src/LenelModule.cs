using Dalladex.LenelConnector.Views;

using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.Regions;

namespace Dalladex.LenelConnector
{
	/// <summary>
	/// This Lenel module loader class is instantiated during CardSource startup and
	/// registers the Access Manager view with the shell's main region.
	/// </summary>
	class LenelModule : IModule
	{
		private readonly IRegionManager _regionManager;

		public LenelModule(IRegionManager regionManager)
		{
			_regionManager = regionManager;
		}

		public void Initialize()
		{
			//Register the View as a smart part in the CardSource shell
			_regionManager.RegisterViewWithRegion("MainRegion", typeof(AccessManagerUI));
		}
	}
}
