/*
 * Main creates and runs the App. Its startup first sets the working directory to the assembly's
 * folder and then runs the Bootstrapper. Any exception during that sequence is reported in a
 * message box and ends the application.
 */
using System;
using System.Windows;
using System.IO;


namespace Dalladex.AccessManager.Views
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {

                // This comes before the bootstrapper runs, so relative paths used later resolve
                // against the program's folder, not the launch folder.
                Directory.SetCurrentDirectory(AccessConnector.Base.SystemUtils.AssemblyDirectory());
                base.OnStartup(e);

                var bootstrapper = new Bootstrapper();
                bootstrapper.Run();

            }
            catch (Exception ex)
            {
                // Only the message is shown, not the stack trace. No window may have opened, so
                // the application shuts itself down.
                MessageBox.Show("An error occured while trying to start Access Manager: " + Environment.NewLine + ex.Message,
                  "Dalladex Access Manager", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Shutdown();
            }

        }

        [System.Diagnostics.DebuggerNonUserCode]
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }
    }
}
