/*
 * Drives a modal text-entry dialog. Every text change is pushed through TextCallback. The dialog
 * closes with DialogResult true on the OK button or Return, and false on any other done button or
 * Escape. The caller reads the gathered text from its callback and checks the ShowDialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinLibrarian
{
    /// <summary>
    /// Interaction logic for TextEntryDialog.xaml
    /// </summary>
    public partial class TextEntryDialog
    {
        public delegate void TextEnteredCallback(string s);
        public TextEnteredCallback TextCallback;

        //----------------------------------------------------------
        public TextEntryDialog()
        {
            InitializeComponent();
        }

        //----------------------------------------------------------
        private void TextEntryText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // With no callback attached, edits are not reported anywhere.
            if (TextCallback != null)
                TextCallback(TextEntryText.Text);
        }

        //----------------------------------------------------------
        private void DialogDoneButton(object sender, RoutedEventArgs e)
        {
            // Any button wired to this handler other than one named OKButton counts as cancel.
            if ((sender as Button).Name == "OKButton")
                FinishDialog(true);
            else
                FinishDialog(false);
        }

        //----------------------------------------------------------
        private void FinishDialog(bool result)
        {
            DialogResult = result;
            Close();
        }

        //----------------------------------------------------------
        private void TextEntryText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase, so Return and Escape are consumed before the text box
            // sees them.
            if (e.Key == Key.Return)
            {
                FinishDialog(true);
                e.Handled = true;
            }
            else
            {
                if (e.Key == Key.Escape)
                {
                    FinishDialog(false);
                    e.Handled = true;
                }
            }
        }
    }
}
