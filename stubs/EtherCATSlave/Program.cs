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
            Slave slave = new Slave();
            Console.WriteLine("EtherCAT slave stand-in listening on {0}", name);
            while (true)
            {
                if (device.GetNextPacket(out PacketCapture capture) != GetPacketStatus.PacketRead)
                {
                    continue;
                }
                byte[] reply = slave.Answer(capture.GetPacket().Data);
                if (reply != null)
                {
                    device.SendPacket(reply);
                }
            }
        }
    }
}
