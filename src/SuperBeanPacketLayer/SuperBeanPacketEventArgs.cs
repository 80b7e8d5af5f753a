using System;
using System.Collections.Generic;

namespace SuperBeanPacketLayer
{
    /// <summary>
    /// Carries a whole packet, its GAD tag last.
    /// </summary>
    public class SuperBeanPacketEventArgs : EventArgs
    {
        public readonly IEnumerable<byte> packet;

        public SuperBeanPacketEventArgs(IEnumerable<byte> packet)
        {
            this.packet = packet;
        }
    }
}
