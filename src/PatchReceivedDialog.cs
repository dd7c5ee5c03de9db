/*
 * Shows ChoiceDialog modally over the main window, with the overwrite button enabled only when
 * CanOverwrite is true, and returns the chosen GrabAction.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;

namespace WinLibrarian
{
    public class PatchReceivedDialog
    {
        public ChoiceDialog.GrabAction Get(bool CanOverwrite)
        {
            var cd = new ChoiceDialog();
            cd.Owner = Application.Current.MainWindow;
            cd.OverwriteButton.IsEnabled = CanOverwrite;
            cd.ShowDialog();
            return cd.ButtonPressed;
        }
    }
}
