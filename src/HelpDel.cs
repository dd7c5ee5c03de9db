/*
 * Keeps one shared help window, owned by the main window, and shows a banner and text in it on
 * request. Get creates the window on first use, and the close button only hides it so it can be
 * reused. Kill, or the window's own Closed event, clears the shared reference, so the next Get
 * builds a new window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WinLibrarian
{
    public partial class HelpWin : Window
    {
        private static HelpWin TheWindow;

        private HelpWin()
        {
            InitializeComponent();
        }

        public static HelpWin Get()
        {
            if (TheWindow == null)
            {
                TheWindow = new HelpWin();
                TheWindow.Owner = Application.Current.MainWindow;
            }
            return TheWindow;
        }

        public static void Kill()
        {
            if (TheWindow != null)
            {
                TheWindow.Close();
                TheWindow = null;
            }
        }

        /*------------------------------------------------------------*/
        private void CloseHelp_ButtonClick(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the instance alive for the next HelpDisplay.
            TheWindow.Hide();
        }

        /*------------------------------------------------------------*/
        private void HelpWin_Closed(object sender, EventArgs e)
        {
            TheWindow = null;
        }
    }

    public class HelpDisplay
    {
        /*------------------------------------------------------------*/
        public HelpDisplay(string banner, string text)
        {
            // Reuses the shared window: banner is its title and text its help.
            HelpWin win = HelpWin.Get();
            win.Title = banner;
            win.HelpTextBox.Text = text;
            win.Show();
        }
    }
}
