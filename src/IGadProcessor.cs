using System;
using Gea3Packets;

namespace GadLayer
{
    /// <summary>
    /// Provides methods to interact with the GBX960, sitting on top of the packet layer.
    /// </summary>
    public interface IGadProcessor :  IDisposable
    {

        /// <summary>
        /// Allows the client to write a command to the GBX960
        /// </summary>
        /// <param name="packet">GAD Command to be sent to the GBX960</param>
        void WriteMessage(GeaXCommandPacket packet);

        /// <summary>
        /// Event that gets raised when a GAD message is successfully acknowledged by the GBX960
        /// </summary>
        event EventHandler<GadEventArgs> MessageSentEvent;

        /// <summary>
        /// Event the gets raised when the GBX960 sends a message, over RS-485
        /// </summary>
        event EventHandler<GadEventArgs> MessageReceivedEvent;

        /// <summary>
        /// Event that gets raised when the GBX960 device has been removed
        /// </summary>
        event EventHandler DeviceRemovedEvent;
    }
}
