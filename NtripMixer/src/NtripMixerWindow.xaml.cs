/*
 * Loads the saved settings into a view model, starts that view model's long-running work, and
 * writes the settings back. On load it reads the JSON file and falls back to defaults if the file
 * is missing. It then copies the server port and GPS position into the view model, creates a tray
 * icon, optionally minimizes, and starts a one-minute save timer before awaiting Start. Closing
 * cancels the token shared by Start and stream refresh, then saves once more. Buttons forward to
 * the view model or act on the log file.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace NtripMixer
{
    public partial class NtripMixerWindow : Window
    {
        /// <summary>
        /// Start and RefreshNtripStreams both receive this token, and it is cancelled only in
        /// Window_Closing.
        /// </summary>
        private CancellationTokenSource _ShutdownCTS = new CancellationTokenSource();
        private DispatcherTimer _Timer;
        private System.Windows.Forms.NotifyIcon _NotifyIcon;

        /// <summary>
        /// The log path is set at construction, so it is in place before Start runs.
        /// </summary>
        private NtripMixerModelView MV = new NtripMixerModelView() { LogFilePath = App.LogFilePath };

        public NtripMixerWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = App.TitleOk + " " + Version.STRING;

            this.DataContext = MV;

            MV.NtripStatus     = "Not connected (yet)";

            // --- Read serialized configuration from file

            NtripMixerConfiguration config = null;
            try
            {
                // A missing file on first run leaves config null and falls back to defaults below;
                // any other failure, such as invalid JSON, goes to the global handler before anything
                // is bound, so the timer and the close do not overwrite the file with defaults.
                config = JsonConvert.DeserializeObject<NtripMixerConfiguration>(
                    File.ReadAllText(App.ConfigurationFileName),
                    new JsonSerializerSettings
                    {
                        // Fill in default values for members missing from the ini file
                        DefaultValueHandling = DefaultValueHandling.Populate
                    });
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
            }

            // config stays null when the file or its folder is missing, so a fresh default object
            // is used.
            NtripMixerConfiguration cfg = config ?? new NtripMixerConfiguration();

            // Fix potential missing values
            cfg.FixIfNeeded();

            // Bind for data entry
            MV.Config = cfg;

            MV.Port = MV.Config.ServerPort;

            MV.GpsLatitude  = cfg.GpsLatitude;
            MV.GpsLongitude = cfg.GpsLongitude;
            // ---

            _NotifyIcon = FenneMex.StartOnce.CreateNotifyIcon(this, @"pack://application:,,,/NtripMixer;component/Resources/NtripMixer.ico");
            if (!App.Current.DoNotMinimize)
            {
                this.WindowState = WindowState.Minimized;
            }

            // This constructor overload starts the timer at once. Ticks run on the UI thread every
            // 60 seconds, the same thread that edits the bound settings.
            _Timer = new DispatcherTimer(TimeSpan.FromSeconds(60),
                                    DispatcherPriority.Background,
                                    _Timer_Tick, this.Dispatcher);

            try
            {
                // Start is awaited last so that everything above is already bound. Its exceptions
                // go to the status text rather than to the global handler.
                await MV.Start(_ShutdownCTS.Token);
            } catch (Exception ex)
            {
                MV.NtripStatus = ex.Message;
            }
        }

        private void _Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Errors such as a locked file are ignored here, and the next tick or the close
                // retries the write.
                StoreConfigFile();
            } catch(Exception)
            {
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling before saving tells running work to stop. Passing false runs every
            // registered callback even if one throws.
            _ShutdownCTS.Cancel(false);
            StoreConfigFile();

            if (_NotifyIcon != null)
            {
                _NotifyIcon.Dispose();
            }
        }

        private void StoreConfigFile()
        {
            if (MV == null)
            {
                return;
            }

            NtripMixerConfiguration config = MV.Config;
            if (config == null)
            {
                return;
            }

            // While running, the GPS position is kept in the view model, so it is copied into the
            // configuration just before each write.
            MV.Config.GpsLatitude = MV.GpsLatitude;
            MV.Config.GpsLongitude = MV.GpsLongitude;

            // The default settings write every member, including default values.
            string txt = JsonConvert.SerializeObject(config);
            File.WriteAllText(App.ConfigurationFileName, txt);
        }

        private void SendLastCoordinatesToNtripButton_Click(object sender, RoutedEventArgs e)
        {
            MV.SendLastCoordinatesToNtrip();
        }

        private void OpenLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            // With shell execution, the log opens in whatever program is associated with .txt
            // files.
            Process.Start(App.LogFilePath);
        }

        private void DeleteLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (File.Exists(App.LogFilePath))
            {
                File.Delete(App.LogFilePath);
            }
        }

        private void SetNtripStreamButton_Click(object sender, RoutedEventArgs e)
        {
            string strm = MV.SelectedNtripSource;
            if (string.IsNullOrEmpty(strm))
            {
                MessageBox.Show("Select NTRIP stream first!", App.TitleError);
                return;
            }

            // This changes only the configuration object, which reaches the file at the next tick
            // or on close.
            MV.Config.NtripStream = strm;
        }

        /// <summary>
        /// Only the UI thread touches this, so a plain bool is enough to keep refreshes from
        /// overlapping.
        /// </summary>
        private bool _IsRefreshInprogress = false;

        private async void RefreshNtripStreamsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_IsRefreshInprogress)
            {
                MessageBox.Show("Wait for the refresh to complete first!");
                return;
            }

            _IsRefreshInprogress = true;

            try
            {
                await MV.RefreshNtripStreams(_ShutdownCTS.Token);
            }
            finally
            {
                // The flag is reset even on failure or cancellation, so later clicks still work.
                // The exception itself still leaves the async void handler.
                _IsRefreshInprogress = false;
            }
        }
    }
}
