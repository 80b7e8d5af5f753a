using System;

namespace Timing
{
    /// <summary>
    /// A timer that raises TimeElapsedEvent, with Context as the sender, every Period ms once started.
    /// </summary>
    public interface ITimer : IDisposable
    {
        /// <summary>
        /// The sender of TimeElapsedEvent
        /// </summary>
        object Context { get; set; }

        /// <summary>
        /// Whether the timer keeps ticking after its first tick
        /// </summary>
        bool IsPeriodic { get; set; }

        /// <summary>
        /// Time between ticks, in milliseconds
        /// </summary>
        int Period { get; set; }

        /// <summary>
        /// Event that gets raised on every tick
        /// </summary>
        event EventHandler<TimerEventArgs> TimeElapsedEvent;

        /// <summary>
        /// Sets the timer going. A timer that is already going stays on its schedule.
        /// </summary>
        void Start();
    }
}
