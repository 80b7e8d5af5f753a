using System;
using System.Threading;
using Utilities;

namespace Timing
{
    /// <summary>
    /// ITimer on a System.Threading.Timer.
    /// </summary>
    public sealed class Timer : ITimer
    {
        public event EventHandler<TimerEventArgs> TimeElapsedEvent;

        public object Context { get; set; }
        public bool IsPeriodic { get; set; }
        public int Period { get; set; }

        private readonly System.Threading.Timer timer;
        private readonly object startLock = new object();
        private bool isRunning;

        /// <summary>
        /// Creates a timer that is not going until Start is called
        /// </summary>
        public Timer()
        {
            this.timer = new System.Threading.Timer(OnTick);
        }

        /// <summary>
        /// Sets the timer going: the first tick after Period ms, then every Period ms if IsPeriodic.
        /// </summary>
        public void Start()
        {
            lock (startLock)
            {
                //--- A timer that is already going stays on its schedule
                if (isRunning)
                    return;

                isRunning = true;
                timer.Change(Period, IsPeriodic ? Period : Timeout.Infinite);
            }
        }

        private void OnTick(object state)
        {
            //--- A one-shot timer is done after its tick and may be started again
            if (!IsPeriodic)
            {
                lock (startLock)
                    isRunning = false;
            }

            TimeElapsedEvent.Raise(Context, new TimerEventArgs());
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
