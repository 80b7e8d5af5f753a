using System;

namespace Timing
{
    /// <summary>
    /// Arguments of a timer tick.
    /// </summary>
    public class TimerEventArgs : EventArgs
    {
    }
}
