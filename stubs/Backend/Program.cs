// Stand-in of the tracking back end program. Arguments: key, camID, resoID, port, file. There is no camera here: the camera
// replays the recording named by BACKEND_RECORDING, a file is replayed as the video; one line a datagram to 127.0.0.1:port,
// 30 a second, over and over. Where the recording or the file cannot be read, it sends the camera (1) or video (2) error once.
// It does not check the key, and it ends when its standard input closes.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

var file = args[4] != "" ? args[4] : Environment.GetEnvironmentVariable("BACKEND_RECORDING");
string[] lines;
try
{
    lines = File.ReadAllLines(file).Where(l => l.Trim() != "").ToArray();
}
catch (Exception)
{
    lines = new string[0];
}
new Thread(() =>
{
    Console.In.ReadToEnd();
    Environment.Exit(0);
}).Start();
using var udp = new UdpClient();
void Send(string line) => udp.Send(Encoding.UTF8.GetBytes(line), Encoding.UTF8.GetByteCount(line), "127.0.0.1", int.Parse(args[3]));
if (lines.Length == 0)
    Send(args[4] == "" ? "E 1" : "E 2");
for (int i = 0; lines.Length > 0; i++)
{
    Send(lines[i % lines.Length]);
    Thread.Sleep(1000 / 30);
}
