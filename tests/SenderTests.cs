using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SenderTests
{
    static UdpClient Listen() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    static int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint).Port;
    static string Settings(string target, string key, int port) =>
        $"{{\"ip\":\"127.0.0.1\",{(key == "port" ? "" : "\"port\":39539,")}\"sync{target}\":1,\"{key}\":{port}}}";
    static string Ascii(byte[] d) => Encoding.ASCII.GetString(d);
    static float Float(byte[] d, int at) => BitConverter.ToSingle(d.Skip(at).Take(4).Reverse().ToArray());

    static List<byte[]> Got(UdpClient u)
    {
        var got = new List<byte[]>();
        IPEndPoint from = null;
        while (u.Available > 0)
            got.Add(u.Receive(ref from));
        return got;
    }

    [Theory]
    [InlineData("Unity", "port")]
    [InlineData("VAM", "portVAM")]
    [InlineData("Blender", "portBlender")]
    [InlineData("UE", "portUE")]
    public void EachVmcTargetGetsThePoseWhileItsSyncIsOn(string target, string key)
    {
        using var listener = Listen();
        using var r = new Run(Settings(target, key, Port(listener)));
        r.Bone(HumanBodyBones.Hips).localRotation = Quaternion.Euler(0, 90, 0);
        r.Seconds(1.6f);
        var text = (Text)typeof(DollarsManager).GetField("infoText" + target).GetValue(r.dm);
        Assert.EndsWith(":ON\r\n", text.text);
        // Bone/Pos, its type tags, "Hips", then px py pz qx qy qz qw.
        var hips = Got(listener).First(d => Ascii(d).StartsWith("/VMC/Ext/Bone/Pos") && Ascii(d).Contains("Hips"));
        Assert.Equal(r.Bone(HumanBodyBones.Hips).localRotation.y, Float(hips, 56));
        Assert.Equal(1f, Float(hips, 44));
        typeof(DollarsManager).GetMethod("SetSync" + target).Invoke(r.dm, new object[] { false, "127.0.0.1", 0 });
        Assert.EndsWith(":OFF\r\n", text.text);
        Got(listener);
        r.Seconds(0.1f);
        Assert.Empty(Got(listener));
    }

    [Fact]
    public void FaceWeightsGoOutOnlyWhileFaceCaptureIsOn()
    {
        using var listener = Listen();
        using var r = new Run(Settings("Unity", "port", Port(listener)));
        r.Seconds(1.6f);
        Assert.Contains(Got(listener), d => Ascii(d).StartsWith("/VMC/Ext/Blend/Val"));
        Scene.Type(r.dm, "ToggleFaceCap");
        Got(listener);
        r.Seconds(0.1f);
        var got = Got(listener);
        Assert.Contains(got, d => Ascii(d).StartsWith("/VMC/Ext/OK"));
        Assert.DoesNotContain(got, d => Ascii(d).StartsWith("/VMC/Ext/Blend"));
    }

    [Fact]
    public void LiveLinkGetsTheFaceWhileItsSyncIsOn()
    {
        using var listener = Listen();
        using var r = new Run(Settings("LiveLink", "portLiveLink", Port(listener)));
        r.dm.fcr.weights[17] = 0.6f;
        r.Seconds(1.6f);
        Assert.EndsWith(":ON\r\n", r.dm.infoTextLiveLink.text);
        var packet = Got(listener)[0];
        Assert.Equal(new byte[] { 6, 0, 0, 0, 7 }, packet.Take(5));
        Assert.Equal(40 + 61 * 4, packet.Length);
        Assert.Equal(0.6f, Float(packet, 40 + 17 * 4));
        r.dm.SetSyncLiveLink(false, "127.0.0.1", 0);
        Got(listener);
        r.Seconds(0.1f);
        Assert.Empty(Got(listener));
    }

    [Fact]
    public void IcloneClientsGetALineOfThePoseAFrameWhileItsSyncIsOn()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var r = new Run(Settings("iClone", "portiClone", port));
        r.Bone(HumanBodyBones.Hips).localRotation = Quaternion.Euler(0, 90, 0);
        r.Seconds(1.6f);
        using var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
        r.Seconds(0.05f);
        var reader = new StreamReader(client.GetStream());
        var q = r.Bone(HumanBodyBones.Hips).localRotation;
        var line = reader.ReadLine();
        Assert.StartsWith(FormattableString.Invariant($"Hips {q.x} {q.y} {q.z} {q.w} LeftUpperLeg 0 0 0 1 "), line);
        Assert.Contains(" EyeBlinkLeft 0 ", line);
        r.dm.SetSynciClone(false, "127.0.0.1", port);
        Assert.EndsWith(":OFF\r\n", r.dm.infoTextiClone.text);
        reader.ReadToEnd();
    }

    [Fact]
    public void TheTrialPausesStreamingAfter20Point8SecondsFor10Point8()
    {
        using var listener = Listen();
        using var r = new Run(Settings("Unity", "port", Port(listener)));
        while (Time.time < 2 || r.dm.externalMotionSender.enabled)
            Engine.Frame();
        // Sync starts 1.5 s after the first frame.
        Assert.InRange(Time.time, 1.5f + 20.8f, 1.6f + 20.8f);
        Got(listener);
        r.Seconds(10);
        Assert.Empty(Got(listener));
        Assert.StartsWith(Run.Text("resume").Split('{')[0], r.dm.trialTextCountDown.text);
        r.Seconds(0.9f);
        Assert.True(r.dm.externalMotionSender.enabled && !r.dm.iclonesender.sending);
        Assert.StartsWith(Run.Text("pause").Split('{')[0], r.dm.trialTextCountDown.text);
        Assert.NotEmpty(Got(listener));
    }
}
