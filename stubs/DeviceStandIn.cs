// Stand-in for the USB packet layer and the device at its end, which can't be had here. It does the
// device's part of the GAD link: it acks data, answers keep-alives and sends tagged messages of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utilities;

namespace SuperBeanPacketLayer
{
    /// <summary>
    /// A plain stand-in for the packet layer and the device, for running the library without hardware.
    /// </summary>
    public sealed class DeviceStandIn : ISuperBeanPacketProcessor
    {
        public event EventHandler<SuperBeanPacketEventArgs> PacketReceivedEvent;
        public event EventHandler<SuperBeanPacketEventArgs> PacketSentEvent;
        public event EventHandler DeviceRemovedEvent;

        private readonly BlockingCollection<byte[]> toHost = new BlockingCollection<byte[]>();
        private readonly Thread receiveThread;
        private byte deviceTag;

        /// <summary>
        /// Starts the thread that hands the device's packets to PacketReceivedEvent
        /// </summary>
        public DeviceStandIn()
        {
            this.receiveThread = new Thread(() =>
            {
                foreach (byte[] packet in toHost.GetConsumingEnumerable())
                    PacketReceivedEvent.Raise(this, new SuperBeanPacketEventArgs(packet));
            });
            this.receiveThread.IsBackground = true;
            this.receiveThread.Start();
        }

        /// <summary>
        /// Writes a packet to the device, which acks data and answers a keep-alive with a keep-alive
        /// </summary>
        public void WritePacket(IEnumerable<byte> packet)
        {
            byte[] bytes = packet.ToArray();
            PacketSentEvent.Raise(this, new SuperBeanPacketEventArgs(bytes));

            byte gadTag = bytes[bytes.Length - 1];
            if (bytes.Length > 1 && gadTag < 0x40)
                SendToHost(new[] { (byte)(0x80 | gadTag) });
            else if (bytes.Length == 1 && gadTag == 0x40)
                SendToHost(bytes);
        }

        /// <summary>
        /// The device sends a message: the payload followed by the device's own tag
        /// </summary>
        public void SendMessage(IEnumerable<byte> payload)
        {
            SendToHost(payload.Append(deviceTag).ToArray());
            deviceTag = (byte)((deviceTag + 1) % 64);
        }

        /// <summary>
        /// The device is unplugged
        /// </summary>
        public void Remove()
        {
            DeviceRemovedEvent.Raise(this);
        }

        private void SendToHost(byte[] packet)
        {
            //--- Nothing reaches the host once disposed
            lock (toHost)
            {
                if (!toHost.IsAddingCompleted)
                    toHost.Add(packet);
            }
        }

        public void Dispose()
        {
            lock (toHost)
                toHost.CompleteAdding();
            receiveThread.Join();
        }
    }
}
