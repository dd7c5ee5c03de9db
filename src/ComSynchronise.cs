/*
 * Runs a one-way synchronisation with the connected device as a plain command with no undo.
 * Execute resets the shared synchronisation data and asks the device for checksums, starting at
 * bank 1. It then polls every 10 ms until the data reports it is full, the device disconnects, or
 * the timeout passes, and finally stops the collection. The main window's connection status is set
 * through a blocking dispatcher call, because commands run off the GUI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace WinLibrarian
{
    public class ComSynchronise : Command
    {
        DateTime _start_time;
        CInteropDevice _dev;
        CSyncData _sync_data;
        double _sync_timeout;
        static string _utext = "synchronise with device";
        public override string Text
        {
            get { return _utext; }
        }

        /*------------------------------------------------------------*/
        public ComSynchronise()
        {
            _dev = CInteropAccessor.Get();
            _sync_data = ((App)Application.Current).SynchronisationData;
            // Timeout in milliseconds, 50 per patch slot: for example, 4 banks of 128 programs
            // give 25600 ms.
            _sync_timeout =  50 * Glob.Get().NumBanksPerDevice * Glob.Get().NumProgsPerBank;
        }

        /*------------------------------------------------------------*/
        private void SetDeviceConnectionStatus(DevConStat stat)
        {
            if (!App.OnGUIThread())
            {
                Action action = () => { SetDeviceConnectionStatus(stat);};
                Application.Current.Dispatcher.Invoke(action, new object[] { });
            }
            else
            {
                ((Window1)Application.Current.MainWindow).SetDeviceConnectionStatus(stat);
            }
        }

        /*------------------------------------------------------------*/
        public override void Execute()
        {
            // Without hardware, the window shows Disconnected and no sync is attempted.
            if (!_dev.IsConnectedToHardware())
            {
                SetDeviceConnectionStatus(DevConStat.Disconnected);
                return;
            }

            // Start the timeout counter
            _start_time = System.DateTime.Now;

            // Reset metadata collection process in CSyncData class
            _sync_data.Reset(true);

            // Commence metadata gathering process - request modulo 8 checksums for all patches
            _dev.RequestMultipleChecksumsForBank(1);

            // red flash until completed
            DevConStat stat = DevConStat.OneWaySyncInPro | (_dev.DeviceIsProtected() ? DevConStat.DisProtOn : 0);
            // The in-progress flag is combined with DisProtOn when the device reports protection;
            // the done state below is built the same way.
            SetDeviceConnectionStatus(stat);

            int devPatchNum;
            int libPatchnum;

            do
            {
                Thread.Sleep(10);
                // A full data set and a lost connection both end the wait, and the done status is
                // shown in either case.
                if ((_sync_data.MaxedOut()) || (_dev.IsConnectedToHardware() == false))
                {
                    // Successful load or device is unplugged
                    _sync_data.GetPatchCounts(out devPatchNum, out libPatchnum);
                    break;
                }

                // Time elapsed since _start_time, compared in milliseconds with _sync_timeout.
                TimeSpan deltaTime = new TimeSpan(System.DateTime.Now.Ticks - _start_time.Ticks);
                if (deltaTime.TotalMilliseconds > _sync_timeout)
                {
                    // Exit upon overall sync timout
                    _sync_data.GetPatchCounts(out devPatchNum, out libPatchnum);
                    break;
                }
            }
            while (true);

            // turn off event flags from the device for further hardware checks
            ((App)Application.Current).SynchronisationData.Reset(false);

            // Completed green flash until unplugged
            stat = DevConStat.OneWaySyncDone | (_dev.DeviceIsProtected() ? DevConStat.DisProtOn : 0);
            SetDeviceConnectionStatus(stat);
        }
    }
}
