using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GadLayer;
using Gea3Packets;
using SuperBeanPacketLayer;

namespace Example
{
    /// <summary>
    /// Runs the GAD layer on the device stand-in: writes each argument as a command, has the device send the
    /// same bytes back, and prints what the layer raises.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <command in hex> ...");
                return;
            }

            DeviceStandIn device = new DeviceStandIn();
            GadProcessor processor = new GadProcessor(device, new Timing.Timer(), new Timing.Timer());
            processor.MessageSentEvent += (sender, e) => Console.WriteLine("sent " + Hex(e.message));
            processor.MessageReceivedEvent += (sender, e) => Console.WriteLine("received " + Hex(e.message));
            processor.DeviceRemovedEvent += (sender, e) => Console.WriteLine("device removed");

            foreach (string arg in args)
            {
                byte[] command;
                try
                {
                    command = Convert.FromHexString(arg);
                }
                catch (FormatException)
                {
                    Console.WriteLine("not hex, skipped: " + arg);
                    continue;
                }

                processor.WriteMessage(new GeaXCommandPacket(command));
                device.SendMessage(command);
            }

            //--- Let keep-alives and acks run
            Thread.Sleep(2500);
            device.Remove();
            processor.Dispose();
        }

        private static string Hex(IEnumerable<byte> bytes)
        {
            return Convert.ToHexString(bytes.ToArray());
        }
    }
}
