/*
 * Asks the user for a line of text in a modal dialog owned by the main window and returns the
 * final text on OK, or null on cancel.
 */
using System.Windows;

namespace WinLibrarian
{
    public class StringFromUser
    {
        private string _text;

        public void ReceiveString(string s)
        {
            _text = s;
        }

        public string Get(string prompt, string initial_text)
        {
            var dialog = new TextEntryDialog
            {
                Owner = Application.Current.MainWindow,
                TextEntryPrompt = { Text = prompt },
                TextEntryText = { Text = initial_text }
            };
            dialog.TextEntryText.Select(0, initial_text == null ? 0 : initial_text.Length);
            dialog.TextEntryText.Focus();
            dialog.TextCallback = ReceiveString;
            // Setting the text in the initializer fires TextChanged before the callback is
            // attached, so the starting text is seeded here.
            if (initial_text != null)
                _text = initial_text;
            return dialog.ShowDialog().Value ? _text : null;
        }
    }

}
