// Replacement of the uOSC client: OSC 1.0 messages over UDP to its address and port, sent only while it is enabled.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace uOSC
{
    public class uOscClient : MonoBehaviour
    {
        public string address = "127.0.0.1";
        public int port = 3333;
        readonly UdpClient udp = new UdpClient();

        public void Send(string oscAddress, params object[] values)
        {
            if (!enabled)
                return;
            var m = new MemoryStream();
            Pad(m, oscAddress);
            Pad(m, "," + string.Concat(values.Select(v => v is int ? "i" : v is float ? "f" : "s")));
            foreach (var v in values)
            {
                if (v is string s)
                    Pad(m, s);
                else
                    m.Write((v is int i ? BitConverter.GetBytes(i) : BitConverter.GetBytes((float)v)).Reverse().ToArray());
            }
            udp.Send(m.ToArray(), (int)m.Length, address, port);
        }

        static void Pad(MemoryStream m, string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            m.Write(b);
            m.Write(new byte[4 - b.Length % 4]);
        }
    }
}
