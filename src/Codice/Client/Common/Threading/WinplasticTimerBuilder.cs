/*
 * Supplies Windows Forms timers that call a ThreadWaiter.TimerTick delegate on each tick. The
 * builder ignores bModalMode and uses a 100 ms interval unless it is given one. Start creates a
 * new Timer each time, and Stop works on that instance, so Stop needs a prior Start.
 */
using System;
using System.Windows.Forms;

using Codice.LogWrapper;

namespace Codice.Client.Common.Threading
{
    public class WinPlasticTimerBuilder : IPlasticTimerBuilder
    {
        const int DEFAULT_TIMER_INTERVAL = 100;

        public IPlasticTimer Get(bool bModalMode, ThreadWaiter.TimerTick timerTickDelegate)
        {
            return new WinPlasticTimer(DEFAULT_TIMER_INTERVAL, timerTickDelegate);
        }

        public IPlasticTimer Get(bool bModalMode, int timerInterval, ThreadWaiter.TimerTick timerTickDelegate)
        {
            return new WinPlasticTimer(timerInterval, timerTickDelegate);
        }
    }

    public class WinPlasticTimer : IPlasticTimer
    {
        public WinPlasticTimer(int timerInterval, ThreadWaiter.TimerTick timerTickDelegate)
        {
            mTimerInterval = timerInterval;
            mTimerTickDelegate = timerTickDelegate;
        }

        public void Start()
        {
            mTimer = new Timer();
            mTimer.Interval = mTimerInterval;
            mTimer.Tick += OnTimerTick;
            mTimer.Start();
        }

        public void Stop()
        {
            mTimer.Stop();
            // Unhooking the handler before Dispose drops the timer's reference to this object.
            mTimer.Tick -= OnTimerTick;
            mTimer.Dispose();
        }

        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that runs the message loop, so the
        /// delegate runs there.
        /// </summary>
        void OnTimerTick(object sender, EventArgs e)
        {
            mTimerTickDelegate.Invoke();
        }

        Timer mTimer;
        int mTimerInterval;
        ThreadWaiter.TimerTick mTimerTickDelegate;
    }
}
