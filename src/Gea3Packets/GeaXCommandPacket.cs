using System.Collections.Generic;

namespace Gea3Packets
{
    /// <summary>
    /// A command for the device, sent as the payload of a GAD packet.
    /// </summary>
    public class GeaXCommandPacket
    {
        /// <summary>
        /// The command's bytes
        /// </summary>
        public IEnumerable<byte> Packet { get; }

        public GeaXCommandPacket(IEnumerable<byte> packet)
        {
            this.Packet = packet;
        }
    }
}
