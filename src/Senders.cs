using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using uOSC;
using UnityEngine;
using static System.FormattableString;

namespace Dollars
{
    /// <summary>
    /// Sends the model's pose each frame in the VMC protocol through its client: the root, each humanoid bone,
    /// the face weights and apply when facecap, then OK and the time.
    /// </summary>
    public class ExternalSender : MonoBehaviour
    {
        public bool facecap;
        public uOscClient client;
        public Animator avatar;
        public FaceCapResult face;

        public void ChangeOSCAddress(string ip, int port)
        {
            client.address = ip;
            client.port = port;
        }

        internal static IEnumerable<(HumanBodyBones bone, Transform transform)> Bones(Animator avatar) =>
            Enum.GetValues<HumanBodyBones>().Where(b => b != HumanBodyBones.LastBone).Select(b => (b, avatar.GetBoneTransform(b))).Where(b => b.Item2 != null);

        void Update()
        {
            Send("/VMC/Ext/Root/Pos", "root", avatar.transform);
            foreach (var (bone, transform) in Bones(avatar))
                Send("/VMC/Ext/Bone/Pos", bone.ToString(), transform);
            if (facecap)
            {
                for (int i = 0; i < FaceCapResult.names.Length; i++)
                    client.Send("/VMC/Ext/Blend/Val", FaceCapResult.names[i], face.weights[i]);
                client.Send("/VMC/Ext/Blend/Apply");
            }
            client.Send("/VMC/Ext/OK", 1);
            client.Send("/VMC/Ext/T", Time.time);
        }

        void Send(string address, string name, Transform t)
        {
            Vector3 p = t.localPosition;
            Quaternion q = t.localRotation;
            client.Send(address, name, p.x, p.y, p.z, q.x, q.y, q.z, q.w);
        }
    }

    public class ExternalSenderVAM : ExternalSender
    {
    }

    public class ExternalSenderBlender : ExternalSender
    {
    }

    /// <summary>The VMC sender whose client is the OscClient.</summary>
    public class MopSender : ExternalSender
    {
    }

    public class OscClient : uOscClient
    {
        public void Run(string ip, int port)
        {
            address = ip;
            this.port = port;
        }
    }

    /// <summary>Sends one Live Link Face packet of the face weights a frame while sending.</summary>
    public class LiveLinkSender : MonoBehaviour
    {
        public bool isSending;
        public FaceCapResult face;
        readonly UdpClient udp = new UdpClient();
        int frame;

        public void InitConnection(string ip, int port) => udp.Connect(ip, port);

        void Update()
        {
            if (!isSending)
                return;
            var packet = new List<byte> { 6 };
            void Int(int value) => packet.AddRange(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(value)));
            foreach (var name in new[] { "Dollars", "Dollars" })
            {
                Int(name.Length);
                packet.AddRange(Encoding.UTF8.GetBytes(name));
            }
            Int(frame++);
            Int(0);
            Int(Application.targetFrameRate);
            Int(1);
            packet.Add(61);
            // The head and eye rotations that follow the 52 weights are not tracked here and go out as 0.
            foreach (var weight in face.weights.Concat(new float[9]))
                Int(BitConverter.SingleToInt32Bits(weight));
            udp.Send(packet.ToArray(), packet.Count);
        }
    }

    /// <summary>
    /// A TCP server: while sending, one text line a frame to each client, of each bone's name and local rotation
    /// (x y z w), then each face weight's name and value when facecap.
    /// </summary>
    public class iCloneSender : MonoBehaviour
    {
        public bool sending, facecap;
        public Animator avatar;
        public FaceCapResult face;
        TcpListener server;
        readonly List<TcpClient> clients = new List<TcpClient>();

        public void StartServer(string ip, int port)
        {
            server = new TcpListener(IPAddress.Parse(ip), port);
            server.Start();
        }

        public void StopServer()
        {
            server?.Stop();
            server = null;
            clients.ForEach(c => c.Close());
            clients.Clear();
        }

        void Update()
        {
            while (server != null && server.Pending())
                clients.Add(server.AcceptTcpClient());
            if (!sending)
                return;
            var line = string.Join(" ", ExternalSender.Bones(avatar).Select(b => (b.bone, q: b.transform.localRotation))
                .Select(b => Invariant($"{b.bone} {b.q.x} {b.q.y} {b.q.z} {b.q.w}")));
            if (facecap)
                line += string.Concat(FaceCapResult.names.Select((name, i) => Invariant($" {name} {face.weights[i]}")));
            var data = Encoding.UTF8.GetBytes(line + "\n");
            foreach (var client in clients.ToList())
            {
                try
                {
                    client.GetStream().Write(data);
                }
                catch (IOException)
                {
                    clients.Remove(client);
                    client.Close();
                }
            }
        }
    }
}
