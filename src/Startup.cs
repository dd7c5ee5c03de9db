using System;

namespace WinLibrarian
{
  class startup
  {
    /// <summary>
    /// WPF needs the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread()]
    public static void Main()
    {
      App app = new App();
      System.Windows.Window win = new Window1(ref app);
      bool ended = false;

      while (!ended)
      {
        try
        {
          // Set before Run, so only a caught BadImageFormatException loops back and reruns the
          // app. The window is already the app's MainWindow; OnStartup shows it, and the upload
          // mode keeps it hidden.
          ended = true;
          app.Run();
        }
        catch (BadImageFormatException bife)
        {
          System.Windows.MessageBox.Show("WinLib bovver: BadImageFormatException for file: " +
            bife.FileName + " msg = " + bife.Message + "\n StackTrace = \n:" + bife.StackTrace, "\n");
          Console.WriteLine("WinLib: caught BadImageFormatException for file {0}\n  msg = {1}\n  StackTrace = \n {2}",
            bife.FileName, bife.Message, bife.StackTrace);
        }
      }
      app.Shutdown();
    }
  }
}
