/*
 * Shows an exception in a modal WPF window. Show sets the message and the full exception text and
 * blocks until the window closes. Execute runs an action and passes anything it throws to Show.
 * The copy button puts the stored exception's full text on the clipboard.
 */
using System;
using System.Windows;

namespace FenneMex.Ui
{
    public partial class ErrorDialog : Window
    {
        Exception _Exception;

        public ErrorDialog()
        {
            InitializeComponent();
        }

        public static void Show(Exception ex, string title)
        {
            var dialog = new ErrorDialog()
            {
                _Exception = ex,
                Title = title,
            };

            dialog.textMessage.Text = ex.Message;
            // Enlarges the message to 1.25 times its current font size; a 12 point font becomes
            // 15.
            dialog.textMessage.FontSize *= 5d / 4d;
            dialog.textAdditionalInformation.Text = ex.ToString();
            dialog.ShowDialog();
        }

        public static void Execute(Action act, string title)
        {
            try
            {
                act();
            }
            catch (Exception ex)
            {
                Show(ex, title);
            }
        }

        void CopyToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_Exception.ToString());
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
