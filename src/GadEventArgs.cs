/*
 * Carries one message's payload bytes for the GAD layer's sent and received events.
 */
using System;
using System.Collections.Generic;

namespace GadLayer
{
    public class GadEventArgs : EventArgs
    {
        public readonly IEnumerable<byte> message;

        public GadEventArgs(IEnumerable<byte> message)
        {
            this.message = message;
        }
    }
}
