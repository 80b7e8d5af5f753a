/*
 * Unit tests for GadProcessor that drive it through two fakes: a packet layer that records every
 * write and raises received, sent and removal events on demand, and timers that tick only when a
 * test calls Tick. xUnit builds a new class instance for each test, so each test starts with a
 * fresh processor, fresh fakes and empty lists. Packets are byte arrays with the GAD tag last, and
 * the assertions treat 0x80 OR'd with a tag as an ack and 0x40 as a keep-alive. The last test uses
 * real Timing.Timer instances instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Gea3Packets;
using SuperBeanPacketLayer;
using Timing;
using Xunit;

namespace GadLayer.Tests
{
    public class GadProcessorTests
    {
        /// <summary>
        /// Start does nothing, so the processor's timers fire only when a test calls Tick, which
        /// makes every keep-alive and resend step deterministic.
        /// </summary>
        private sealed class TestTimer : ITimer
        {
            public event EventHandler<TimerEventArgs> TimeElapsedEvent;
            public object Context { get; set; }
            public bool IsPeriodic { get; set; }
            public int Period { get; set; }
            public bool isDisposed;

            public void Start()
            {
            }

            public void Tick()
            {
                TimeElapsedEvent(Context, new TimerEventArgs());
            }

            public void Dispose()
            {
                isDisposed = true;
            }
        }

        /// <summary>
        /// WritePacket copies each packet to an array, so assertions see the bytes as they were
        /// written; the lock matters in the real-timer test, where timer threads write.
        /// </summary>
        private sealed class TestPacketProcessor : ISuperBeanPacketProcessor
        {
            public event EventHandler<SuperBeanPacketEventArgs> PacketReceivedEvent;
            public event EventHandler<SuperBeanPacketEventArgs> PacketSentEvent;
            public event EventHandler DeviceRemovedEvent;
            public readonly List<byte[]> written = new List<byte[]>();
            public bool isDisposed;

            public void WritePacket(IEnumerable<byte> packet)
            {
                lock (written)
                    written.Add(packet.ToArray());
            }

            /// <summary>
            /// Receive, Sent and Remove raise the events the processor subscribed to, running its
            /// handlers synchronously on the test thread.
            /// </summary>
            public void Receive(params byte[] packet)
            {
                PacketReceivedEvent(this, new SuperBeanPacketEventArgs(packet));
            }

            public void Sent(params byte[] packet)
            {
                PacketSentEvent(this, new SuperBeanPacketEventArgs(packet));
            }

            public void Remove()
            {
                DeviceRemovedEvent(this, EventArgs.Empty);
            }

            public void Dispose()
            {
                isDisposed = true;
            }
        }

        private readonly TestPacketProcessor packets = new TestPacketProcessor();
        private readonly TestTimer keepAliveTimer = new TestTimer();
        private readonly TestTimer resendTimer = new TestTimer();
        private readonly GadProcessor processor;
        private readonly List<byte[]> received = new List<byte[]>();

        public GadProcessorTests()
        {
            this.processor = new GadProcessor(packets, keepAliveTimer, resendTimer);
            this.processor.MessageReceivedEvent += (sender, args) => received.Add(args.message.ToArray());
        }

        private void Write(byte command)
        {
            processor.WriteMessage(new GeaXCommandPacket(new byte[] { command }));
        }

        /// <summary>
        /// The tag of the most recent write, e.g. 1 for the packet { 0xA1, 1 }.
        /// </summary>
        private byte LastWrittenTag()
        {
            return packets.written.Last().Last();
        }

        [Fact]
        public void CommandsAreTaggedInOrderAndAtMostThreeAwaitAnAck()
        {
            for (byte i = 0; i < 5; i++)
                Write((byte)(0xA0 + i));

            // Only three commands go out at once; A3 and A4 wait while tags 0 to 2 are unacked.
            Assert.Equal(new[] { new byte[] { 0xA0, 0 }, new byte[] { 0xA1, 1 }, new byte[] { 0xA2, 2 } }, packets.written);

            // Ack 0x81 clears tags 0 and 1, yet nothing more is sent until the resend timer ticks.
            packets.Receive(0x81);
            Assert.Equal(3, packets.written.Count);

            // That tick resends the still-waiting tag 2, then sends the two waiting commands as
            // tags 3 and 4.
            resendTimer.Tick();
            Assert.Equal(new[] { new byte[] { 0xA2, 2 }, new byte[] { 0xA3, 3 }, new byte[] { 0xA4, 4 } }, packets.written.Skip(3));
        }

        [Fact]
        public void TagAfterSixtyThreeIsZero()
        {
            for (byte tag = 0; tag <= 63; tag++)
            {
                Write(0xA0);
                packets.Receive((byte)(0x80 | tag));
            }

            Write(0xA0);

            // Each of the 64 commands is acked at once, so tags run 0 to 63 and the 65th command
            // wraps to 0.
            Assert.Equal(63, packets.written[63].Last());
            Assert.Equal(0, LastWrittenTag());
        }

        [Fact]
        public void AckTakesItsTagAndEarlierOnesOffTheAwaitingList()
        {
            for (byte i = 0; i < 3; i++)
                Write((byte)(0xA0 + i));

            packets.Receive(0x81);
            resendTimer.Tick();
            // 0x85 acks tag 5, which was never sent, so tag 2 stays waiting and the second tick
            // resends it again.
            packets.Receive(0x85);
            resendTimer.Tick();

            Assert.Equal(new[] { new byte[] { 0xA2, 2 }, new byte[] { 0xA2, 2 } }, packets.written.Skip(3));
        }

        [Fact]
        public void ReceivedDataIsAckedOrDroppedByItsTag()
        {
            // The first accepted message has tag 0; it is acked with 0x80 and raised without its
            // tag.
            packets.Receive(0xAA, 0);
            Assert.Equal(new[] { new byte[] { 0x80 } }, packets.written);
            Assert.Equal(new[] { new byte[] { 0xAA } }, received);

            //--- Out of order: dropped, not acked
            packets.Receive(0xBB, 40);
            Assert.Single(packets.written);

            //--- A recent repeat re-acks the last accepted tag
            packets.Receive(0xAA, 0);
            Assert.Equal(new byte[] { 0x80 }, packets.written.Last());
            Assert.Single(received);

            //--- The fifth dropped message lets the next tag in
            packets.Receive(0xBB, 40);
            packets.Receive(0xBB, 40);
            packets.Receive(0xBB, 40);
            packets.Receive(0xCC, 63);
            // The five drops are tag 40, the repeat of tag 0 and three more tag 40s; the next
            // message, tag 63, is then accepted and acked 0x80 | 63 = 0xBF.
            Assert.Equal(new byte[] { 0xBF }, packets.written.Last());

            //--- A repeat across 63 to 0
            packets.Receive(0xDD, 0);
            packets.Receive(0xCC, 63);
            // Tag 0 follows 63 and is accepted; the later 63 counts as a recent repeat, so tag 0
            // is re-acked and nothing new is raised.
            Assert.Equal(new[] { new byte[] { 0x80 }, new byte[] { 0x80 } }, packets.written.Skip(3));
            Assert.Equal(new[] { new byte[] { 0xAA }, new byte[] { 0xCC }, new byte[] { 0xDD } }, received);
        }

        [Fact]
        public void AwaitingCommandsAreResentUntilFiveResendsRenumberFromZero()
        {
            Write(0xA0);
            for (int i = 0; i < 4; i++)
                resendTimer.Tick();
            // Four ticks resend A0 four times; A1 still gets tag 1 because the numbering carries
            // on.
            Write(0xA1);
            Assert.Equal(1, LastWrittenTag());

            // The fifth tick resends both waiting commands, and after it the next command, A2,
            // starts again from tag 0.
            resendTimer.Tick();
            Assert.Equal(new[] { new byte[] { 0xA0, 0 }, new byte[] { 0xA1, 1 } }, packets.written.Skip(6));

            Write(0xA2);
            Assert.Equal(0, LastWrittenTag());
        }

        [Fact]
        public void KeepAliveEachTickAndThreeSilentTicksReestablish()
        {
            // Each keep-alive tick writes one 0x40, whether or not the device has answered.
            keepAliveTimer.Tick();
            keepAliveTimer.Tick();
            Assert.Equal(new[] { new byte[] { 0x40 }, new byte[] { 0x40 } }, packets.written);

            //--- A keep-alive from the device starts the count again
            packets.Receive(0x40);
            keepAliveTimer.Tick();
            keepAliveTimer.Tick();
            keepAliveTimer.Tick();
            Write(0xA0);
            packets.Receive(0x80);
            Write(0xA1);
            Assert.Equal(1, LastWrittenTag());
            // Tag 9 does not follow the last accepted tag, so it is dropped and not raised.
            packets.Receive(0xAA, 9);
            Assert.Empty(received);

            // After this tick, the same tag 9 is accepted and acked 0x89, and the next command is
            // tagged 0 although tags 0 and 1 were already used.
            keepAliveTimer.Tick();
            packets.Receive(0xAA, 9);
            Assert.Equal(new byte[] { 0x89 }, packets.written.Last());
            Write(0xA2);
            Assert.Equal(0, LastWrittenTag());
        }

        [Fact]
        public void OnlySentDataIsRaisedWithoutItsTag()
        {
            List<byte[]> sent = new List<byte[]>();
            processor.MessageSentEvent += (sender, args) => sent.Add(args.message.ToArray());

            // Only the data packet, A0 A1 with tag 5, raises MessageSentEvent, with its tag left
            // off; the ack 0x85 and the keep-alive 0x40 raise nothing.
            packets.Sent(0xA0, 0xA1, 5);
            packets.Sent(0x85);
            packets.Sent(0x40);

            Assert.Equal(new[] { new byte[] { 0xA0, 0xA1 } }, sent);
        }

        [Fact]
        public void DeviceRemovalIsPassedOnAndDisposeStopsEverything()
        {
            bool removed = false;
            processor.DeviceRemovedEvent += (sender, args) => removed = true;
            packets.Remove();
            Assert.True(removed);

            processor.Dispose();
            // Once disposed, the processor passes no write to the packet layer, and it has
            // disposed both timers and the packet layer.
            Write(0xA0);

            Assert.True(keepAliveTimer.isDisposed && resendTimer.isDisposed && packets.isDisposed);
            Assert.Empty(packets.written);
        }

        [Fact]
        public void RealTimersSendKeepAlivesUntilDisposed()
        {
            TestPacketProcessor device = new TestPacketProcessor();
            GadProcessor timed = new GadProcessor(device, new Timing.Timer(), new Timing.Timer());

            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 50 ms for up to 5 s until the real keep-alive timer makes a first write.
            while (device.written.Count == 0 && waited.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(50);
            timed.Dispose();
            int writtenAtDispose = device.written.Count;
            // Waits 1.5 s after Dispose; the write count must not grow, so no timer write comes
            // afterwards.
            System.Threading.Thread.Sleep(1500);

            Assert.Equal(new byte[] { 0x40 }, device.written.First());
            Assert.Equal(writtenAtDispose, device.written.Count);
        }
    }
}
