using System.Windows;
using EvbeVio.Views;

namespace EvbeVio
{
    public partial class App : Application
    {
        /// <summary>
        /// The splash window checks the server and then opens MainWindow.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var splash = new SplashWindow();
            splash.Show();
            splash.Start(null);
        }
    }
}
