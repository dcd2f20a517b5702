using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using FenvaBex;

namespace JalreDex
{
    public partial class JalreDexWindow : Window
    {
        private CancellationTokenSource _ShutdownCTS = new CancellationTokenSource();
        private static readonly object _LogFileLock = new object();

        private JalreDexMainConfiguration _MainConfig;
        private JalreDexConfiguration _Config;

        public JalreDexWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Members missing from the ini file get their default values; a missing or unreadable
        /// file gives a new object.
        /// </summary>
        private static T LoadConfigFile<T>(string path) where T : new()
        {
            try
            {
                return FenneMex.Json.U.LoadFileOrDefault<T>(path);
            } catch (Exception)
            {
                return new T();
            }
        }

        private static void WriteToLogFile(string source, string message)
        {
            // Called from the server loops' threads as well.
            lock (_LogFileLock)
            {
                File.AppendAllText(App.LogFilePath, FormattableString.Invariant($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {source}: {message}\r\n"));
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = App.TitleOk;

            _MainConfig = LoadConfigFile<JalreDexMainConfiguration>(App.MainConfigurationFileName);
            _Config = LoadConfigFile<JalreDexConfiguration>(App.ConfigurationFileName);
            // Fix potential missing values
            _Config.FixIfNeeded(this.Dispatcher);

            var process = Process.GetCurrentProcess();
            process.PriorityClass = _MainConfig.ProcessPriority;
            // -1 keeps the process on every CPU.
            if (_MainConfig.ProcessCpuAffinity != -1)
            {
                process.ProcessorAffinity = (IntPtr)_MainConfig.ProcessCpuAffinity;
            }

            Logger.ActualLog = WriteToLogFile;

            // Bind for data entry
            this.DataContext = _Config;

            try
            {
                // Runs until shutdown is cancelled.
                await _Config.InfoServer.Start(_Config.FEP.ShipName, Logger.Log, _ShutdownCTS.Token);
            } catch (Exception ex)
            {
                Logger.Log(Logger.LOG_SHUTDOWN, "InfoServer: " + ex.Message);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel before saving so background work stops changing the settings while they are
            // being serialized.
            _ShutdownCTS.Cancel(false);
            if (_Config == null)
            {
                return;
            }
            FenneMex.Json.U.StoreFileIfChanged(App.MainConfigurationFileName, _MainConfig);
            FenneMex.Json.U.StoreFileIfChanged(App.ConfigurationFileName, _Config);
        }

        private void InitialsButton_Click(object sender, RoutedEventArgs e)
        {
            new InitWindow { Owner = this }.ShowDialog();
        }
    }
}
