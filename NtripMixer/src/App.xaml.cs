/*
 * Sets up the process before the main window runs. A static constructor makes WPF elements format
 * text with the current culture. Startup records the command-line flag and runs the
 * single-instance check, and only when that check does not report a running copy does it create
 * the per-user data folder and delete the old log. Dispatcher exceptions that nobody handles are
 * shown in a message box and do not end the process. The main window reads the titles, paths and
 * flag defined here.
 */
using System;
using System.IO;
using System.Windows;

namespace NtripMixer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Gets the current <see cref="App"/> instance in use
        /// </summary>
        public new static App Current
        {
            get
            {
                // The `as` cast yields null when the running Application is not of this type.
                return Application.Current as App;
            }
        }

        public const string TitleOk = "Ntrip Mixer";
        public const string TitleError = "Error - Ntrip Mixer";

        /// <summary>
        /// Set only by the --no-minimize argument, and read when the main window loads to decide
        /// whether it starts minimized.
        /// </summary>
        public bool DoNotMinimize;

        /// <summary>
        /// This is the roaming application data folder of the current user, plus a subfolder for
        /// this program.
        /// </summary>
        public static readonly string DataDirectory =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "NtripMixer");

        /// <summary>
        /// Despite the .ini extension, the main window reads and writes JSON at this path.
        /// </summary>
        public static readonly string ConfigurationFileName = Path.Combine(DataDirectory, "NtripMixer.ini");

        public static readonly string LogFilePath = Path.Combine(DataDirectory, "NtripMixer-log.txt");

        static App()
        {
            // Without this override, WPF elements format numbers and dates as en-US whatever the
            // user's culture is. Changing the default on FrameworkElement applies the current
            // culture to every element.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
        }

        private void Application_DispatcherUnhandledException(object sender,
                System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Prevent default unhandled exception processing
            e.Handled = true;
            // The full exception text, stack trace included, is shown, and the application keeps
            // running afterwards.
            MessageBox.Show(e.Exception.ToString(), TitleError);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            foreach (string item in e.Args)
            {
                // The match is exact and ordinal, so any other argument is ignored and a repeated
                // flag does no harm.
                if (string.CompareOrdinal(item, "--no-minimize") == 0)
                {
                    DoNotMinimize = true;
                }
            }

            // --- Look for program instance already running, return if found
            if (FenneMex.StartOnce.FindAndBringToFront(this, TitleOk))
            {
                return;
            }
            // ---

            try
            {
                if (!Directory.Exists(DataDirectory))
                {
                    Directory.CreateDirectory(DataDirectory);
                }
            } catch (Exception ex)
            {
                // A failure is only reported and startup continues, so later reads and writes of
                // the configuration and log may fail.
                MessageBox.Show("Cannot create directory '" + DataDirectory + "'.\r\nError: " + ex.Message, TitleError);
            }

            // Delete log file
            try
            {
                if (File.Exists(LogFilePath))
                {
                    // The check above comes first so that a second launch does not delete the log
                    // of the copy already running. Delete errors, such as a locked file, are
                    // ignored.
                    File.Delete(LogFilePath);
                }
            } catch (Exception)
            {
            }
        }
    }
}
