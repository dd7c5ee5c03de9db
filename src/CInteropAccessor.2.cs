/*
 * Lazily creates one shared CInteropDevice bound to the main window's handle; the first Get call
 * builds it and every later call returns that same device.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace WinLibrarian
{
    class CInteropAccessor
    {
        private static CInteropAccessor _instance;
        CInteropDevice _Device;

        public static CInteropDevice Get()
        {
            if (_instance == null)
            {
                _instance = new CInteropAccessor();
                var winIntHelp = new WindowInteropHelper(Application.Current.MainWindow);
                IntPtr h = winIntHelp.Handle;
                // Return the CInteropDevice Instance
                _instance._Device = new CInteropDevice(h);
            }
            return _instance._Device;
        }

        /// <summary>
        /// Protected, so callers go through Get.
        /// </summary>
        protected CInteropAccessor() { }

    }
}
