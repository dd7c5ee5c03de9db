/*
 * Entry point that builds the App and its main window and runs that window. It reports a
 * BadImageFormatException in a message box and on the console, then shuts the app down.
 */
using System;
using System.Windows;

namespace WinLibrarian
{
    class startup
    {
        /// <summary>
        /// WPF requires the single-threaded apartment for its UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            App app = new App();
            Window mainwin = new Window1(ref app);
            bool OK = false;
            while (!OK)
                try
                {
                    // OK is set before Run, so after a caught exception the loop still ends and
                    // shutdown follows.
                    OK = true;
                    app.Run(mainwin);
                }
                catch (BadImageFormatException ex)
                {
                    string msg = "WinLib bovver: ";
                    msg += "BadImageFormatException for file: ";
                    msg += ex.FileName;
                    msg += " msg = ";
                    msg += ex.Message;
                    msg += "\n StackTrace = \n:";
                    msg += ex.StackTrace;
                    msg += "\n";
                    MessageBox.Show(msg);

                    Console.WriteLine("WinLib: caught BadImageFormatException for file {0}\n  msg = {1}\n  StackTrace = \n {2}",
                        ex.FileName, ex.Message, ex.StackTrace);
                }
            app.Shutdown();
        }
    }




}
