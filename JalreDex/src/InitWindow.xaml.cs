/*
 * Collects initials through a bound dependency property, with the window as its own DataContext.
 * On OK, the trimmed input is hashed with SHA-256 and compared to a stored hex string. Only on a
 * match is a fixed text block written over the file at App.WindowsFilePath. Both buttons then
 * close the window.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace JalreDex {
    public partial class InitWindow : Window {
        #region Dependency properties
        /// <summary>
        /// The default is an empty string, so the Trim call in the OK handler meets null only if
        /// something sets null.
        /// </summary>
        public static readonly DependencyProperty InitialsProperty = DependencyProperty.Register(nameof(Initials), typeof(string), typeof(InitWindow), new PropertyMetadata(""));
        public string Initials {
            get { return (string)GetValue(InitialsProperty); }
            set { SetValue(InitialsProperty, value); }
        }
        #endregion

        //
        // Constructor
        //
        public InitWindow() {
            InitializeComponent();
        }

        //
        // Initialize
        //
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            DataContext = this;
        }

        //
        // Events
        //
        private const string MY_INITIALS = "AF 7F 69 61 00 E5 0D E2 8C F1 EE 8B 50 73 EF CE 6D 8A 2E 40 DA 6E A6 B0 27 A9 1F CF 30 60 0D BA";
        /// <summary>
        /// Formats each byte as uppercase two-digit hex with single spaces between bytes, matching
        /// MY_INITIALS; bytes 0x0A, 0xFF give "0A FF".
        /// </summary>
        private static string ComputeHash(string s) {
            using(var sha256 = SHA256.Create()) {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(s));
                var builder = new StringBuilder();
                foreach(var b in bytes) {
                    if(builder.Length > 0)
                        builder.Append(" ");
                    builder.Append(b.ToString("X2"));
                }
                return builder.ToString();
            }
        }
        private const string WINDOWS_DEFAULTS = @"; for 16-bit app support
[drivers]
wave=mmdrv.dll
timer = timer.drv
[mci]
[driver32]
[386enh]
woafont=dosapp.FON
EGA80WOA.FON=EGA80WOA.FON
EGA40WOA.FON= EGA40WOA.FON
CGA80WOA.FON= CGA80WOA.FON
CGA40WOA.FON= CGA40WOA.FON
[vicax]
msacm711= 35753
msacm811= 72261
msacm911= 42405
page buffer = 100Tbps
load = 100Tbps
download = 100Tbps
save = 100Tbps
back = 100Tbps
search = 100Tbps
sound = 100Tbps
webcam = 100Tbps
voice = 100Tbps
faxmodemfast = 100Tbps
update = 100Tbps";
        private void OkButton_Click(object sender, RoutedEventArgs e) {
            // The comparison is exact and case-sensitive, after only outer whitespace is trimmed.
            if(ComputeHash(Initials.Trim()) == MY_INITIALS){
                // Replaces any existing content; an IO exception here skips Close.
                File.WriteAllText(App.WindowsFilePath, WINDOWS_DEFAULTS);
            }
            Close();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }
   }
}
