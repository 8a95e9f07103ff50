using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dollars;
using UnityEngine;
using UnityEngine.Localization.Tables;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One run of the example's scene, in a folder of its own, started with its first frame.</summary>
public sealed class Run : IDisposable
{
    public readonly string dir = Directory.CreateTempSubdirectory().FullName;
    public readonly DollarsManager dm;

    /// <summary>Without a recording, waits for the back end's camera error, so that it comes before what the test does.</summary>
    public Run(string settings = null, string recording = null, bool wait = true)
    {
        Engine.Reset();
        Application.dataPath = dir + "/Data";
        Environment.SetEnvironmentVariable("BACKEND_RECORDING", recording == null ? null : Write("recording.txt", recording));
        if (settings != null)
            Write("settings.json", settings);
        dm = Scene.Build();
        Engine.Frame();
        if (wait && recording == null)
            Until(() => dm.CalibrationText.text == Text("cameraerror"));
    }

    public string Write(string name, string text)
    {
        File.WriteAllText(Path.Combine(dir, name), text);
        return Path.Combine(dir, name);
    }

    public Transform Bone(HumanBodyBones bone) => dm.model.GetComponent<Animator>().GetBoneTransform(bone);

    public void Seconds(float seconds)
    {
        for (int i = 0; i < seconds * Application.targetFrameRate; i++)
            Engine.Frame();
    }

    /// <summary>Runs frames in real time until done, for what comes from the back end.</summary>
    public void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Engine.Frame();
        }
    }

    public static string Text(string key, Dictionary<string, object> arguments = null) =>
        new StringTable("Default").GetEntry(key).GetLocalizedString(arguments);

    public void Dispose()
    {
        Application.Quit();
        Session.valid = Session.ext1 = null;
    }
}
