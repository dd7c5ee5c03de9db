/*
 * Lazily creates one accessor that holds one CInteropDevice, built from the handle of the WPF main
 * window. Each later Get returns that same device. The first call therefore needs
 * Application.Current.MainWindow to exist.
 */
using System;


namespace WinLibrarian
{
    /// <summary>
    /// This class contains a reference to the Odyssey interop object.
    /// </summary>
    internal class CInteropAccessor
    {
        private static CInteropAccessor _instance;
        private CInteropDevice _Device;

        public static CInteropDevice Get()
        {
            if (_instance == null)
            {
                _instance = new CInteropAccessor();

                IntPtr handle = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
                _instance._Device = new CInteropDevice(handle);
            }
            return _instance._Device;
        }

        protected CInteropAccessor() { }

    }
}
