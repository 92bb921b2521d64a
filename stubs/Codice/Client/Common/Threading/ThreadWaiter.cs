// Stand-in for the client library's thread waiter: runs an operation on a background thread
// and, once it has finished, runs the continuation from a timer tick of the calling (UI) thread,
// with any exception of the operation in Exception.
using System;
using System.Threading;

namespace Codice.Client.Common.Threading
{
    public interface IThreadWaiter
    {
        Exception Exception { get; }
        void Execute(Action threadOperationDelegate, Action afterOperationDelegate);
    }

    public class ThreadWaiter : IThreadWaiter
    {
        public delegate void TimerTick();

        public static IThreadWaiter GetWaiter()
        {
            return new ThreadWaiter(ThreadWaiterBuilder.TimerBuilder);
        }

        ThreadWaiter(IPlasticTimerBuilder timerBuilder)
        {
            mTimerBuilder = timerBuilder;
        }

        public Exception Exception { get { return mException; } }

        public void Execute(Action threadOperationDelegate, Action afterOperationDelegate)
        {
            mAfterOperationDelegate = afterOperationDelegate;

            mThread = new Thread(delegate()
            {
                try
                {
                    threadOperationDelegate();
                }
                catch (Exception ex)
                {
                    mException = ex;
                }
            });
            mThread.IsBackground = true;

            mTimer = mTimerBuilder.Get(false, OnTimerTick);
            mTimer.Start();
            mThread.Start();
        }

        void OnTimerTick()
        {
            if (mThread.IsAlive)
                return;

            mTimer.Stop();
            mAfterOperationDelegate();
        }

        readonly IPlasticTimerBuilder mTimerBuilder;
        Thread mThread;
        IPlasticTimer mTimer;
        Action mAfterOperationDelegate;
        volatile Exception mException;
    }

    public static class ThreadWaiterBuilder
    {
        public static void Initialize(IPlasticTimerBuilder timerBuilder)
        {
            TimerBuilder = timerBuilder;
        }

        internal static IPlasticTimerBuilder TimerBuilder;
    }
}
