/*
 * Runs a sequence-numbered, acknowledged message exchange on top of a packet processor. Each
 * outgoing command is tagged with a send number from 0 to 63. Up to three tagged packets sit in an
 * awaiting-ack window and are rewritten on every 200 ms resend tick; any further packets wait in a
 * FIFO queue until an ack frees room. Incoming packets are classified by their last byte as an
 * ack, a keep-alive or tagged data, and accepted data is acked and raised without its tag. A
 * one-second keep-alive timer watches for silence and resynchronises numbering. sentMessagesLock
 * guards the send lists and send number, and readMessageLock serialises incoming packets.
 */
namespace GadLayer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Gea3Packets;
    using Timing;
    using Utilities;
    using SuperBeanPacketLayer;

    /// <summary>
    /// Core class for the GAD layer, providing methods to write commands and events to communicate with the GBX960
    /// </summary>
    public sealed class GadProcessor : IGadProcessor
    {
        /// <summary>
        /// Raised from OnMessageSent for multi-byte packets only, with the last (tag) byte removed,
        /// so acks and keep-alives never reach subscribers.
        /// </summary>
        public event EventHandler<GadEventArgs> MessageSentEvent;
        public event EventHandler<GadEventArgs> MessageReceivedEvent;
        public event EventHandler DeviceRemovedEvent;

        private readonly ISuperBeanPacketProcessor packetProcessor;
        private readonly ITimer checkConnectivityTimer;
        private readonly ITimer resendTimer;

        /// <summary>
        /// Overflow FIFO used while the window is full; packets are tagged when queued, so
        /// numbering follows WriteMessage call order.
        /// </summary>
        private List<GadPacket> sendMessageQueue = new List<GadPacket>();
        /// <summary>
        /// Window of at most maxSentMessageQueueSize unacknowledged packets, oldest first;
        /// AckReceived trims it from the front.
        /// </summary>
        private List<GadTracker> sentMessagesAwaitingAcks = new List<GadTracker>();

        /// <summary>
        /// Guards both send lists, currentSendSequenceNumber and messagesResent, which the caller
        /// thread and both timers touch.
        /// </summary>
        private object sentMessagesLock = new object();
        /// <summary>
        /// Serialises OnMessageReceived so the receive-side sequence state changes one packet at a
        /// time.
        /// </summary>
        private object readMessageLock = new object();

        private const int keepAlivePeriodInMs = 1000;
        private const int resendTimeoutInMs = 200;
        private const int maxSentMessageQueueSize = 3;
        private const int maxPeriodsWithoutKeepAlive = 3;
        private const int maxFailures = 5;
        /// <summary>
        /// Largest wrapped distance behind the expected tag that still earns a re-ack: expecting
        /// 10, tag 7 (distance 3) is re-acked and tag 6 (distance 4) is not.
        /// </summary>
        private const int maximumOldSequenceNumberToAck = 3;
        private const byte minimumSequenceNumber = 0;
        /// <summary>
        /// Tags stay below 0x40, the keep-alive byte, and below the 0x80 ack bit, so a single tag
        /// byte is never ambiguous.
        /// </summary>
        private const byte maximumSequenceNumber = 63;

        /// <summary>
        /// When true, the next data packet is accepted whatever its tag, and ClearErrors then
        /// resynchronises the expected number to that tag.
        /// </summary>
        private bool acceptNextReceivedSequenceNumber;
        private byte expectedReceiveSequenceNumber;
        private byte currentSendSequenceNumber;
        /// <summary>
        /// Counts consecutive out-of-order data packets; reaching maxFailures triggers
        /// ReestablishConnection.
        /// </summary>
        private byte messagesThrownAway;
        /// <summary>
        /// Counts individual packet rewrites since the last ack, so a full window of three reaches
        /// maxFailures within two ticks (3 + 3 = 6).
        /// </summary>
        private byte messagesResent;
        private int periodsWithoutKeepAliveResponse;
        /// <summary>
        /// Set by any keep-alive or accepted data packet and cleared on each keep-alive tick, so it
        /// records activity within one period.
        /// </summary>
        private bool keepAliveReceived;

        private bool isDisposed;

        /// <summary>
        /// Constructor for dependency injection
        /// </summary>
        /// <param name="packetProcessor"></param>
        /// <param name="checkConnectivityTimer"></param>
        /// <param name="resendTimer"></param>
        public GadProcessor(ISuperBeanPacketProcessor packetProcessor, ITimer checkConnectivityTimer, ITimer resendTimer)
        {
            //--- Add event handling
            this.packetProcessor = packetProcessor;
            this.checkConnectivityTimer = checkConnectivityTimer;
            this.resendTimer = resendTimer;

            this.packetProcessor.PacketReceivedEvent += OnMessageReceived;
            this.packetProcessor.PacketSentEvent += OnMessageSent;
            this.packetProcessor.DeviceRemovedEvent += (sender, args) => this.DeviceRemovedEvent.Raise(this);

            this.checkConnectivityTimer.Context = this;
            this.checkConnectivityTimer.IsPeriodic = true;
            this.checkConnectivityTimer.Period = keepAlivePeriodInMs;
            this.checkConnectivityTimer.TimeElapsedEvent += SendKeepAlive;

            // The resend timer is only configured here; WriteMessage starts it once a packet
            // enters the window.
            this.resendTimer.Context = this;
            this.resendTimer.IsPeriodic = true;
            this.resendTimer.Period = resendTimeoutInMs;
            this.resendTimer.TimeElapsedEvent += ResendMessages;

            //--- Start the timer after all dependency events are done attaching
            this.checkConnectivityTimer.Start();
        }

        
        /// <summary>
        /// Allows the client to write a command to the GBX960. Messages are sent in FIFO order.
        /// </summary>
        /// <param name="message">GAD command to be sent to the GBX960</param>
        public void WriteMessage(GeaXCommandPacket message)
        {
            // After Dispose, writes are silently dropped.
            if (isDisposed)
                return;

            lock (sentMessagesLock)
            {
                //--- Add outgoing packet to processing queues, start resend timer
                if (sentMessagesAwaitingAcks.Count < maxSentMessageQueueSize)
                {
                    resendTimer.Start();
                    // The window has room, so the packet goes straight in, tagged with the current
                    // send number; the number then wraps 63 to 0.
                    sentMessagesAwaitingAcks.Add(new GadTracker(new GadPacket(currentSendSequenceNumber, message.Packet)));
                }

                else
                {
                    // With the window full, the packet waits, already tagged, until AckReceived
                    // promotes it.
                    sendMessageQueue.Add(new GadPacket(currentSendSequenceNumber, message.Packet));
                }
                
                
                //--- Send all messages on the sentMessagesAwaitingAcks that haven't been sent
                foreach (GadTracker tracker in sentMessagesAwaitingAcks)
                {
                    // Only packets never written go out here; repeats are left to ResendMessages.
                    if (tracker.isSent == false)
                        SendGadPacketToPacketLayer(tracker);
                }
                //--- Increment currentSendSequenceNumber after we have placed it on the queue
                currentSendSequenceNumber = ++currentSendSequenceNumber > maximumSequenceNumber ? minimumSequenceNumber : currentSendSequenceNumber;
            }
        }


        /// <summary>
        /// Makes the received tag the expected one. On the normal path it already equals the
        /// expected tag; after a reestablish it adopts whatever tag arrived.
        /// </summary>
        private void ClearErrors(byte gadTag)
        {
            acceptNextReceivedSequenceNumber = false;
            expectedReceiveSequenceNumber = gadTag;
            messagesThrownAway = 0;
        }

        /// <summary>
        /// Remainder that is never negative: Modulus(-3, 64) = ((-3 % 64) + 64) % 64 = 61.
        /// </summary>
        private int Modulus(int dividend, int divisor)
        {
            return ((dividend % divisor) + divisor) % divisor;
        }

        private bool OldMessageShouldBeAcked(byte gadTag)
        {
            // Wrapped distance of gadTag behind the expected tag: expecting 1, tag 63 gives
            // Modulus(-62, 64) = 2, which is within 3, so it is re-acked.
            return Modulus(expectedReceiveSequenceNumber - gadTag, maximumSequenceNumber+1) <= maximumOldSequenceNumberToAck;
        }

        /// <summary>
        /// Only the receive side resets here; callers that need it reset the send number
        /// themselves.
        /// </summary>
        private void ReestablishConnection()
        {
            acceptNextReceivedSequenceNumber = true;
            messagesThrownAway = 0;
            Console.WriteLine("Reestablishing Connection");
        }

        /// <summary>
        /// Writes the packet and marks it sent. Window packets keep their tracker, while acks and
        /// keep-alives use throwaway trackers and so are never resent.
        /// </summary>
        private void SendGadPacketToPacketLayer(GadTracker tracker)
        {
            if (isDisposed)
                return;

            packetProcessor.WritePacket(tracker.packet);
            tracker.isSent = true;
        }

        private byte GetAckByte(byte sequenceNumber)
        {
            // Setting bit 7 marks an ack: tag 5 becomes 0x85, which OnMessageReceived recognises
            // as at least 0x80 and clears with XOR.
            return (byte)(0x80 | sequenceNumber);
                
        }

        private byte GetLastValidReceivedSequenceNumber()
        {
            // The tag before the expected one, wrapping: expected 0 gives 63, expected 10 gives 9.
            return expectedReceiveSequenceNumber == minimumSequenceNumber ? maximumSequenceNumber : (byte)(expectedReceiveSequenceNumber - 1);
        }

        private void IncrementExpectedSequenceNumber()
        {
            expectedReceiveSequenceNumber = ++expectedReceiveSequenceNumber > maximumSequenceNumber ? minimumSequenceNumber : expectedReceiveSequenceNumber;
        }

        private void ResendMessages(object state, TimerEventArgs args)
        {
            if (isDisposed)
                return;

            lock(sentMessagesLock)
            {
                for (int i = 0; i < sentMessagesAwaitingAcks.Count; i++)
                {
                    // Every window packet is rewritten on each tick, whether or not it was just
                    // sent.
                    SendGadPacketToPacketLayer(sentMessagesAwaitingAcks[i]);
                    messagesResent++;
                    Console.WriteLine("Resend " + sentMessagesAwaitingAcks[i].packet.GadTag.ToString("X2"));
                }

                if (messagesResent >= maxFailures)
                {
                    // After maxFailures rewrites without an ack, later WriteMessage calls restart
                    // at tag 0; packets already queued keep their tags.
                    currentSendSequenceNumber = minimumSequenceNumber;
                }
            }
        }

        private void SendKeepAlive(object state, TimerEventArgs args)
        {
            if (isDisposed)
                return;

            // The keep-alive is the single byte 0x40 with no payload and never enters the window.
            SendGadPacketToPacketLayer(new GadTracker(new GadPacket(0x40, null)));

            // Nothing arrived since the last tick; the counter is not reset here, so once it
            // reaches three, every later silent tick reestablishes again.
            if (keepAliveReceived == false)
                periodsWithoutKeepAliveResponse++;

            if (periodsWithoutKeepAliveResponse >= maxPeriodsWithoutKeepAlive)
            {
                ReestablishConnection();
                lock (sentMessagesLock)
                {
                    // Locked because WriteMessage reads and advances this number under the same
                    // lock.
                    currentSendSequenceNumber = minimumSequenceNumber;
                }
            }


            keepAliveReceived = false;
        }

        private void SendAckMessage(byte gadTag)
        {
            // An ack echoes the given tag with the ack bit set.
            GadPacket ackPacket = new GadPacket(GetAckByte(gadTag), null);
            SendGadPacketToPacketLayer(new GadTracker(ackPacket));
        }

        private void OnMessageReceived(object sender, SuperBeanPacketEventArgs receivedMessage)
        {
            lock (readMessageLock)
            {
                List<byte> packetBytes = receivedMessage.packet.ToList();
                int numBytesInPacket = packetBytes.Count();
                // The tag is the last byte; an empty packet makes this index -1 and throws.
                byte gadTag = packetBytes[numBytesInPacket - 1];

                //--- Is this an ack, if so remove message from queue
                if (numBytesInPacket == 1 && gadTag >= 0x80)
                {
                    // XOR clears the ack bit: 0x85 becomes 5.
                    byte seqNum = (byte)(0x80 ^ gadTag); //remove the ack bit
                    AckReceived(seqNum);
                    return;
                }

                //--- Is this a keep-alive
                else if (numBytesInPacket == 1 && gadTag == 0x40)
                {
                    RegisterKeepAliveReceived();
                    return;
                }

                //--- Data packet, check if our current receive sequence number and accept packet
                else if (numBytesInPacket > 1 && (gadTag == expectedReceiveSequenceNumber || acceptNextReceivedSequenceNumber))
                {
                    // Example: expecting 10 after a reestablish, tag 20 arrives; it is acked as
                    // 20, and 21 is expected next.
                    ClearErrors(gadTag);
                    SendAckMessage(expectedReceiveSequenceNumber);
                    IncrementExpectedSequenceNumber();
                    // Strips the tag so subscribers get only the payload.
                    packetBytes.RemoveAt(numBytesInPacket - 1);
                    MessageReceivedEvent.Raise(this, new GadEventArgs(packetBytes));
                    // Accepted data also counts as a sign of life for the keep-alive check.
                    RegisterKeepAliveReceived();
                    return;
                }

                //--- This is data, but the sequence number is not what we expected
                else if (gadTag < 0x40)
                {
                    // Packets matching no branch, such as multi-byte packets tagged 0x40 or above
                    // that are not accepted, fall through and are ignored.
                    ++messagesThrownAway;
                    if (messagesThrownAway >= maxFailures)
                    {
                        ReestablishConnection();
                    }
                    if (OldMessageShouldBeAcked(gadTag))
                    {
                        // Re-acking the last accepted tag, not gadTag, lets the peer clear packets
                        // whose earlier ack was lost.
                        SendAckMessage(GetLastValidReceivedSequenceNumber());
                        Console.WriteLine("Acking old message");
                    }
                    Console.WriteLine(gadTag.ToString("X2") + " " + expectedReceiveSequenceNumber.ToString("X2"));
                }

            }
        }

        private void RegisterKeepAliveReceived()
        {
            periodsWithoutKeepAliveResponse = 0;
            keepAliveReceived = true;
        }

        /// <summary>
        /// Acks are cumulative: scanning from the newest entry finds the acked tag, then it and
        /// everything older is removed. Window 4,5,6 with ack 5 leaves only 6; an unknown tag
        /// removes nothing.
        /// </summary>
        private void AckReceived(byte sequenceNumber)
        {
            lock (sentMessagesLock)
            {
                //--- Find the last index of the ack'd message
                int numMessagesAwaitingAcks = sentMessagesAwaitingAcks.Count;

                for (; numMessagesAwaitingAcks > 0; numMessagesAwaitingAcks--)
                {
                    if (sentMessagesAwaitingAcks[numMessagesAwaitingAcks-1].packet.GadTag == sequenceNumber)
                        break;
                }

                //--- Remove all messagesawaiting
                for (int i = numMessagesAwaitingAcks; i > 0; i--)
                    sentMessagesAwaitingAcks.RemoveAt(i-1);

                // Any ack, matched or not, resets the resend count.
                messagesResent = 0;

            }

            //--- Do we need to add more messages to sentMessagesAwaitingAcks from the sendMessageQueue?
            if (sendMessageQueue.Count > 0 && sentMessagesAwaitingAcks.Count < maxSentMessageQueueSize)
            {
                //How many messages to requeue
                lock(sentMessagesLock)
                {
                    // Fills the window back to three: with one left and five queued, two move
                    // across.
                    int numMessagesToRequeue = Math.Min(maxSentMessageQueueSize - sentMessagesAwaitingAcks.Count, sendMessageQueue.Count);
                    List<GadTracker> requeue = new List<GadTracker>();
                    for (int i = 0; i < numMessagesToRequeue; i++)
                    {
                        // New trackers start unsent, so they go out on the next WriteMessage loop
                        // or resend tick.
                        requeue.Add(new GadTracker(sendMessageQueue[i]));
                    }
                    sentMessagesAwaitingAcks.AddRange(requeue);
                    sendMessageQueue.RemoveRange(0, numMessagesToRequeue);
                }
            }
        }

        /// <summary>
        /// Called by the packet layer after a write; single-byte acks and keep-alives are filtered
        /// out.
        /// </summary>
        private void OnMessageSent(object sender, SuperBeanPacketEventArgs args)
        {
            List<byte> packetBytes = args.packet.ToList();
            int numBytesInPacket = packetBytes.Count();

            //--- Don't send the command if it is a keep-alive, or ack
            if (numBytesInPacket > 1)
            {
                packetBytes.RemoveAt(numBytesInPacket - 1);

                MessageSentEvent.Raise(this, new GadEventArgs(packetBytes));
            }
        }

        /// <summary>
        /// Disposes the timers and the packet processor once; later calls do nothing, and the
        /// isDisposed checks stop writes and timer work.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                resendTimer.Dispose();
                checkConnectivityTimer.Dispose();
                packetProcessor.Dispose();
                isDisposed = true;
            }
        }

        /// <summary>
        /// Pairs a packet with whether it has been written at least once.
        /// </summary>
        private class GadTracker
        {
            public GadPacket packet;
            public bool isSent;

            public GadTracker(GadPacket packet)
            {
                this.packet = packet;
            }
        }
    }
}
