using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WinLibrarian
{
    //////////////////////////////////////////////////////////////////////////
    // ButtonSuspendTimer
    //
    // This class is used to disable a button or buttons for the duration of
    // an instruction-initiated action (as opposed to action initiated by
    // doing something in the UI.
    //
    // The reason for this is that certain message from MiniNova need more
    // processing time for MiniNova that other messages can use, so we have
    // this class to disable buttons that might result in instructions
    // (a read queue for a library on MiniNova can ask for 2 seconds of its
    // time, and what MiniNova does at the end of that time is send a host
    // message), so for these, we disable the button that called it for that
    // period. The sends themselves are queued so they are not lost, but it
    // is desirable that they not be queued, so they are disabled.
    //
    class ButtonSuspendTimer
    {
        /////////////////////// 

        private DispatcherTimer _Timer = null;
        /// <summary>
        /// Holds only buttons that were enabled on entry, so Tick never enables a button that was
        /// already disabled.
        /// </summary>
        private List<Button> ButList = new List<Button>();
        private Mutex _ButSuspendMutex = new Mutex();
        /////////////////////// 

        public ButtonSuspendTimer(int ms, List<Button> buts)
        {
            for (int i = 0; i < buts.Count; i++)
            {
                if (buts[i].IsEnabled == true)
                {
                    ButList.Add(buts[i]);
                    buts[i].IsEnabled = false;
                }
            }
            // With nothing disabled, no timer is started and the mutex is never taken.
            if (ButList.Count > 0)
            {
                // The mutex stays held from here until Tick releases it.
                _ButSuspendMutex.WaitOne();
                _Timer = new DispatcherTimer();
                _Timer.IsEnabled = false;
                _Timer.Interval = TimeSpan.FromMilliseconds(ms);
                _Timer.Tick += new EventHandler(Tick);
                _Timer.Start();
            }
            else
            {
                _ButSuspendMutex.Close();
            }
        }

        public void Tick(object obj, EventArgs e)
        {
            // Stopped first so the timer fires only once.
            _Timer.Stop();
            for (int i = 0; i < ButList.Count; i++)
            {
                ButList[i].IsEnabled=true;
            }
            _ButSuspendMutex.ReleaseMutex();
            _ButSuspendMutex.Close();
        }
    }
}
