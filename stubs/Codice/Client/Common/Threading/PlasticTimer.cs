// Stand-in for the client library's timer abstraction: a timer that calls a tick delegate
// every period on the thread that owns it, made by a builder the program supplies.
namespace Codice.Client.Common.Threading
{
    public interface IPlasticTimer
    {
        void Start();
        void Stop();
    }

    public interface IPlasticTimerBuilder
    {
        IPlasticTimer Get(bool bModalMode, ThreadWaiter.TimerTick timerTickDelegate);
        IPlasticTimer Get(bool bModalMode, int timerInterval, ThreadWaiter.TimerTick timerTickDelegate);
    }
}
