/*
 * Code-behind for the main window. It keeps the region manager injected by the container, lets the
 * title bar drag the window and handles the exit button.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Regions;
using Dalladex.AccessConnector.Base;

namespace Dalladex.AccessManager.Views
{
    public partial class Shell 
    {
        private readonly IRegionManager _regionManager;

        public Shell(IRegionManager regionManager)
        {
            _regionManager = regionManager;

            InitializeComponent();
        }

        public void ShowView()
        {
            Show();
        }

        private void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, which this handler's event guarantees.
            DragMove();
        }

        private void CmdExitClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // First throws when the region holds no view, and that or any other failure falls
                // back to a plain shutdown. A view implementing IAccessManagerUI handles exit
                // itself.
                var view = _regionManager.Regions["MainRegion"].Views.First();
                if (view is IAccessManagerUI accessManagerUI)
                    accessManagerUI.ExitApp();
                else
                    Application.Current.Shutdown();
            }
            catch
            {
                Application.Current.Shutdown();
            }
        }
    
    }
}
