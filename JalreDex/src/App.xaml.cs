using System;
using System.IO;
using System.Windows;

namespace JalreDex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string TitleOk = "JalreDex";
        public const string TitleError = "Error - JalreDex";

        public static readonly string DataDirectory =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "JalreDex");

        /// <summary>
        /// JalreDexConfiguration: file exchange point, InfoServer and the other ship settings.
        /// </summary>
        public static readonly string ConfigurationFileName = Path.Combine(DataDirectory, "JalreDex.ini");

        /// <summary>
        /// JalreDexMainConfiguration: process priority and CPU affinity.
        /// </summary>
        public static readonly string MainConfigurationFileName = Path.Combine(DataDirectory, "JalreDexMain.ini");

        public static readonly string LogFilePath = Path.Combine(DataDirectory, "JalreDex-log.txt");

        /// <summary>
        /// The Windows system.ini that InitWindow writes its defaults to.
        /// </summary>
        public static readonly string WindowsFilePath =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "system.ini");

        private void Application_DispatcherUnhandledException(object sender,
                System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Prevent default unhandled exception processing
            e.Handled = true;
            MessageBox.Show(e.Exception.ToString(), TitleError);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (!Directory.Exists(DataDirectory))
                {
                    Directory.CreateDirectory(DataDirectory);
                }
            } catch (Exception ex)
            {
                // Failure is only reported; later config saves and log writes will then fail on
                // their own.
                MessageBox.Show("Cannot create directory '" + DataDirectory + "'.\r\nError: " + ex.Message, TitleError);
            }
        }
    }
}
