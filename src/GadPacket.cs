using System;
using System.Collections;
using System.Collections.Generic;

namespace GadLayer
{
    /// <summary>
    /// A GAD packet: the payload bytes followed by the GAD tag byte.
    /// </summary>
    public class GadPacket : IEnumerable<byte>
    {
        /// <summary>
        /// Sequence number of a data packet, or the ack or keep-alive byte
        /// </summary>
        public byte GadTag { get; }

        private readonly IEnumerable<byte> payload;

        /// <param name="gadTag">The tag byte, sent last</param>
        /// <param name="payload">The bytes before the tag, null for acks and keep-alives</param>
        public GadPacket(byte gadTag, IEnumerable<byte> payload)
        {
            this.GadTag = gadTag;
            this.payload = payload ?? Array.Empty<byte>();
        }

        public IEnumerator<byte> GetEnumerator()
        {
            foreach (byte b in payload)
                yield return b;

            yield return GadTag;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
