/*
 * DialogDoneButton turns the clicked button's Name into a GrabAction, stores it in ButtonPressed
 * and closes the window, so callers read ButtonPressed once ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinLibrarian
{
    /// <summary>
    /// Interaction logic for ChoiceDialog.xaml
    /// </summary>
    public partial class ChoiceDialog : Window
    {
        public ChoiceDialog()
        {
            InitializeComponent();
        }

        public enum GrabAction
        {
            Ignore,
            AddToDefaultLocation,
            OverwriteSelected
        };

        /// <summary>
        /// Starts as Ignore, the enum's first and so default value, and keeps that value if the
        /// window closes without a matching button.
        /// </summary>
        public GrabAction ButtonPressed { get; set; }

        private void DialogDoneButton(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;

            switch (b.Name)
            {
                case "GrabToFolderButton":
                    ButtonPressed = GrabAction.AddToDefaultLocation;
                    break;
                case "OverwriteButton":
                    ButtonPressed = GrabAction.OverwriteSelected;
                    break;
                case "IgnoreButton":
                    ButtonPressed = GrabAction.Ignore;
                    break;
            }


            Close();
        }
    }
}
