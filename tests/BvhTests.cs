using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class BvhTests
{
    static string Record(Run r, int frames)
    {
        Scene.Type(r.dm, "ToggleBVHRecording");
        for (int i = 1; i <= frames; i++)
        {
            r.Bone(HumanBodyBones.LeftUpperArm).localRotation = Quaternion.Euler(0, 0, 10 * i);
            Engine.Frame();
        }
        Scene.Type(r.dm, "ToggleBVHRecording");
        return Directory.GetFiles(r.dir, "*.bvh").Single();
    }

    [Fact]
    public void RecordingSavesTheBonesOneLineAFrame()
    {
        using var r = new Run();
        var bvh = File.ReadAllText(Record(r, 4));
        Assert.Contains("ROOT Hips", bvh);
        Assert.Contains("JOINT LeftToes", bvh);
        Assert.EndsWith("Frames: 4", bvh.Split("\nFrame Time")[0]);
        Assert.Equal(4, bvh.Split("Frame Time:")[1].Trim().Split('\n').Length - 1);
        Assert.Equal(Run.Text("saved"), r.dm.CalibrationText.text);
        Assert.True(r.dm.imagerecord.enabled && !r.dm.imagestop.enabled);
    }

    [Fact]
    public void TheTrialRecordBudgetEndsCapturesAndQuittingSaves()
    {
        using var r = new Run();
        Scene.Type(r.dm, "ToggleBVHRecording");
        r.Seconds(20.7f);
        Assert.True(r.dm.imagestop.enabled);
        r.Seconds(0.2f);
        Assert.True(r.dm.imagerecord.enabled);
        System.Threading.Thread.Sleep(5);
        Scene.Type(r.dm, "ToggleBVHRecording");
        r.Seconds(0.05f);
        Assert.True(r.dm.imagerecord.enabled);
        System.Threading.Thread.Sleep(5);
        Scene.Type(r.dm, "ToggleBVHRecording");
        Application.Quit();
        Assert.Equal(3, Directory.GetFiles(r.dir, "*.bvh").Length);
    }

    [Fact]
    public void PlaybackMovesTheBonesAsRecorded()
    {
        using var r = new Run();
        var path = Record(r, 1);
        var arm = r.Bone(HumanBodyBones.LeftUpperArm);
        arm.localRotation = Quaternion.identity;
        System.Console.SetIn(new StringReader(path));
        Input.keysDown.Add(KeyCode.L);
        r.Seconds(0.05f);
        Assert.Equal(Quaternion.Euler(0, 0, 10).z, arm.localRotation.z, 4);
    }

    [Fact]
    public void AMalformedFileIsRefusedAndCancelLeavesThePlayback()
    {
        using var r = new Run();
        System.Console.SetIn(new StringReader(r.Write("bad.bvh", "HIERARCHY\nROOT Hips\n{\nMOTION\nFrames: x\n")));
        r.dm.PlaybackBVH();
        Assert.Equal(Run.Text("bvhnotcorrect"), r.dm.CalibrationText.text);
        var player = r.dm.model.GetComponent<BVHAnimationLoader>();
        System.Console.SetIn(new StringReader("\n"));
        r.dm.PlaybackBVH();
        Assert.Same(player, r.dm.model.GetComponent<BVHAnimationLoader>());
    }
}
