using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace Dollars
{
    /// <summary>
    /// Hears the back end's lines on the port: "B" body frames go to the avatar, "F" face frames to the face
    /// result and "E" error codes to the manager.
    /// </summary>
    public class UDPReceiver : MonoBehaviour
    {
        public int port;
        public AvatarBody body;
        public FaceCapResult face;
        public DollarsManager manager;
        UdpClient udp;

        /// <summary>Binds the port again; 0 when bound, 1 when it is in use.</summary>
        public int init()
        {
            udp?.Close();
            try
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                return 0;
            }
            catch (SocketException)
            {
                udp = null;
                return 1;
            }
        }

        void Update()
        {
            while (udp != null && udp.Available > 0)
            {
                IPEndPoint from = null;
                var words = Encoding.UTF8.GetString(udp.Receive(ref from)).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                var values = words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                if (words[0] == "B")
                    body.Apply(values);
                else if (words[0] == "F")
                    face.SetWeights(values);
                else if (words[0] == "E")
                    manager.InputError((int)values[0]);
            }
        }

        void OnApplicationQuit() => udp?.Close();
    }
}
