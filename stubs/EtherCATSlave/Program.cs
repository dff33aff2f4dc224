// Stand-in for an EtherCAT slave device: answers ESIGenerator's frames on a network interface
// (ecs0 by default) so that the program can run without hardware. Not a real slave.
using System;
using System.Linq;
using SharpPcap;

namespace EtherCATSlave
{
    class Program
    {
        static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "ecs0";
            ILiveDevice device = CaptureDeviceList.Instance.FirstOrDefault(d => d.Name == name);
            if (device == null)
            {
                Console.WriteLine("No interface called {0}", name);
                return 1;
            }
            device.Open(DeviceModes.Promiscuous | DeviceModes.MaxResponsiveness, 1);
            // An optional second argument puts that many slaves in a line (one by default).
            Slave[] line = new Slave[args.Length > 1 ? int.Parse(args[1]) : 1];
            for (int i = 0; i < line.Length; i++)
            {
                line[i] = new Slave();
            }
            Console.WriteLine("EtherCAT slave stand-in listening on {0}", name);
            while (true)
            {
                if (device.GetNextPacket(out PacketCapture capture) != GetPacketStatus.PacketRead)
                {
                    continue;
                }
                byte[] frame = capture.GetPacket().Data;
                if (!Slave.FromMaster(frame))
                {
                    continue;
                }
                byte[] reply = (byte[])frame.Clone();
                reply[6] |= 0x02;
                foreach (Slave slave in line)
                {
                    slave.Pass(reply);
                }
                device.SendPacket(reply);
            }
        }
    }
}
