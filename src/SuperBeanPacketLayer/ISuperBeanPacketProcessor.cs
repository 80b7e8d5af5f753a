using System;
using System.Collections.Generic;

namespace SuperBeanPacketLayer
{
    /// <summary>
    /// The packet layer below GAD, which carries packets to and from the device. The library's caller hands
    /// in its implementation.
    /// </summary>
    public interface ISuperBeanPacketProcessor : IDisposable
    {
        /// <summary>
        /// Writes a packet to the device
        /// </summary>
        /// <param name="packet">Packet bytes, the GAD tag last</param>
        void WritePacket(IEnumerable<byte> packet);

        /// <summary>
        /// Event that gets raised when a packet arrives from the device
        /// </summary>
        event EventHandler<SuperBeanPacketEventArgs> PacketReceivedEvent;

        /// <summary>
        /// Event that gets raised when a packet has been sent to the device
        /// </summary>
        event EventHandler<SuperBeanPacketEventArgs> PacketSentEvent;

        /// <summary>
        /// Event that gets raised when the device has been removed
        /// </summary>
        event EventHandler DeviceRemovedEvent;
    }
}
