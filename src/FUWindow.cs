/*
 * Drives a standalone window whose buttons and timer hand every decision to App. Go and Exit
 * clicks call App.FU_GoButtonClicked and App.FU_ExitButtonClicked, and a 15 ms DispatcherTimer
 * calls App.FU_CheckEvents on each tick. The other public methods only set the window's texts,
 * progress bar, frame colour and start panel. Closing the window shuts the whole application down.
 */
using System;
using System.Runtime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WinLibrarian
{
    //=====================================================================================
    // XAML
    //=====================================================================================
    public partial class FUWindow : Window
    {
        /// <summary>
        /// Null while stopped; the start and stop methods keep at most one timer alive.
        /// </summary>
        private DispatcherTimer _FU_EventTimer;

        //------------------------------------------------------------
        public FUWindow()
        {
            InitializeComponent();
            actionText.HorizontalAlignment = HorizontalAlignment.Center;
            Closing += new System.ComponentModel.CancelEventHandler(FU_Window_Closing);
        }

        /// <summary>
        /// The close is not cancelled; the whole application ends through App.Shutdown.
        /// </summary>
        private void FU_Window_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            App app = (App)Application.Current;
            app.Shutdown();
        }

        //------------------------------------------------------------
        private void FU_EventTimerTick(Object sender, EventArgs e)
        {
            App app = (App)Application.Current;
            // A DispatcherTimer ticks on the GUI thread, so FU_CheckEvents runs there about every
            // 15 ms while the timer is on.
            app.FU_CheckEvents(); 
        }

        //------------------------------------------------------------
        private void FU_StopEventTimer()
        {
            if (_FU_EventTimer != null)
            {
                _FU_EventTimer.Stop();
                // Removing with a new delegate works because delegates to the same method on the
                // same instance compare equal.
                _FU_EventTimer.Tick -= new EventHandler(FU_EventTimerTick);
                _FU_EventTimer = null;
            }
        }

        //------------------------------------------------------------
        public void FU_StartEventTimer()
        {
            // Restarting replaces a running timer, so no second Tick handler is added.
            if (_FU_EventTimer != null)
            {
                // Already running - stop event handling
                FU_StopEventTimer();
            }
            _FU_EventTimer = new DispatcherTimer();
            _FU_EventTimer.Tick += new EventHandler(FU_EventTimerTick);
            _FU_EventTimer.Interval = new TimeSpan(0, 0, 0, 0, 15);
            _FU_EventTimer.Start();
        }

        //------------------------------------------------------------
        public void FU_EnableProgressBar(bool en)
        {
            if (en)
            {
                statusProgress.IsEnabled = true;
                // Indeterminate mode only shows activity; no progress value is set anywhere in
                // this class.
                statusProgress.IsIndeterminate = true;
            }
            else
            {
                statusProgress.IsEnabled = false;
                statusProgress.IsIndeterminate = false;
            }
        }

        //------------------------------------------------------------
        public void FU_SetActionText(string text)
        {
            actionText.Text = text;
            actionText.HorizontalAlignment = HorizontalAlignment.Center;
        }

        //------------------------------------------------------------
        public void FU_SetStatusText(string text)
        {
            statusText.Text = text;
        }

        //------------------------------------------------------------
        public void FU_SetLoadText(string text)
        {
            // An empty string hides the load text instead of showing a blank line; FU_ClearStatus
            // uses this to hide it.
            if (text.Length == 0)
            {
                loadText.Visibility = Visibility.Hidden;
            }
            else
            {
                loadText.Visibility = Visibility.Visible;
                loadText.Text = text;
            }
        }

        //------------------------------------------------------------
        public void FU_SetReportText(string text)
        {
            reportText.Text = text;
        }

        //------------------------------------------------------------
        public void FU_ClearStatus()
        {
            FU_SetLoadText("");
            FU_EnableProgressBar(false);
            FU_SetReportText("");
        }

        //------------------------------------------------------------
        public enum FrameColor { Green, Amber, Red };

        public void FU_SetFrameColourState(FrameColor fc)
        {
            SolidColorBrush scb = null;
            switch (fc)
            {
                case FrameColor.Green:
                    scb = new SolidColorBrush(Color.FromRgb(131, 234, 95));
                    break;
                case FrameColor.Amber:
                    scb = new SolidColorBrush(Color.FromRgb(250, 204, 43));
                    break;
                case FrameColor.Red:
                    scb = new SolidColorBrush(Color.FromRgb(222, 23, 13));
                    break;
            }
            // A value outside the three members leaves scb null, which clears the frame
            // background.
            panelFrame.Background = scb;
        }

        //------------------------------------------------------------
        public void FU_HideStartPanel()
        {
            // Collapsed rather than Hidden, so the start panel no longer takes up layout space.
            introBorder.Visibility = Visibility.Collapsed;
        }


        //------------------------------------------------------------
        private void FU_goButton_Click(object sender, RoutedEventArgs e)
        {
            App app = (App)Application.Current;
            app.FU_GoButtonClicked(); // perform the upload
        }

        //------------------------------------------------------------
        private void FU_exitButton_Click(object sender, RoutedEventArgs e)
        {
            App app = (App)Application.Current;
            app.FU_ExitButtonClicked(); // exit
        }
    }
}
