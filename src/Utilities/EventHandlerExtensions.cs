using System;

namespace Utilities
{
    /// <summary>
    /// Raises events only when someone has subscribed to them.
    /// </summary>
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event with EventArgs.Empty.
        /// </summary>
        public static void Raise(this EventHandler handler, object sender)
        {
            handler?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the event with the given arguments.
        /// </summary>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }
}
