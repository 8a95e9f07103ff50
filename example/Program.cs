// The start: does the engine's part. Builds the scene as the engine would load it, runs the frames at
// Application.targetFrameRate until quit or end of input, and passes each typed line on as a UI event.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dollars;
using UnityEngine;
using UnityEngine.UI;

public static class Scene
{
    static readonly (string bone, string parent, float x, float y, float z)[] skeleton =
    {
        ("Hips", "model", 0, 1, 0), ("Spine", "Hips", 0, 0.1f, 0), ("Chest", "Spine", 0, 0.15f, 0), ("UpperChest", "Chest", 0, 0.15f, 0),
        ("Neck", "UpperChest", 0, 0.15f, 0), ("Head", "Neck", 0, 0.1f, 0),
        ("LeftShoulder", "UpperChest", -0.05f, 0.1f, 0), ("LeftUpperArm", "LeftShoulder", -0.1f, 0, 0), ("LeftLowerArm", "LeftUpperArm", -0.25f, 0, 0),
        ("LeftHand", "LeftLowerArm", -0.25f, 0, 0), ("RightShoulder", "UpperChest", 0.05f, 0.1f, 0), ("RightUpperArm", "RightShoulder", 0.1f, 0, 0),
        ("RightLowerArm", "RightUpperArm", 0.25f, 0, 0), ("RightHand", "RightLowerArm", 0.25f, 0, 0),
        ("LeftUpperLeg", "Hips", -0.1f, 0, 0), ("LeftLowerLeg", "LeftUpperLeg", 0, -0.45f, 0), ("LeftFoot", "LeftLowerLeg", 0, -0.45f, 0),
        ("LeftToes", "LeftFoot", 0, -0.05f, 0.1f), ("RightUpperLeg", "Hips", 0.1f, 0, 0), ("RightLowerLeg", "RightUpperLeg", 0, -0.45f, 0),
        ("RightFoot", "RightLowerLeg", 0, -0.45f, 0), ("RightToes", "RightFoot", 0, -0.05f, 0.1f)
    };

    /// <summary>
    /// The model, with its humanoid bones, a mesh that is off until sync starts, AvatarBody and AvatarFace; the
    /// manager's object with DollarsManager and the parts it names; a UI object for each UI field, named after it.
    /// </summary>
    public static DollarsManager Build()
    {
        var model = new GameObject("model");
        var animator = model.AddComponent<Animator>();
        foreach (var b in skeleton)
        {
            var t = new GameObject(b.bone).transform;
            t.parent = b.parent == "model" ? model.transform : animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(b.parent));
            t.localPosition = new Vector3(b.x, b.y, b.z);
        }
        var mesh = new GameObject("mesh").AddComponent<SkinnedMeshRenderer>();
        mesh.transform.parent = model.transform;
        mesh.enabled = false;
        var go = new GameObject("DollarsManager");
        var dm = go.AddComponent<DollarsManager>();
        dm.model = model;
        dm.dac = model.AddComponent<AvatarBody>();
        dm.daf = model.AddComponent<AvatarFace>();
        foreach (var f in typeof(DollarsManager).GetFields().Where(f => f.GetValue(dm) == null && f.FieldType != typeof(DollarsManager.IPSettings)))
            f.SetValue(dm, f.FieldType == typeof(GameObject) ? new GameObject(f.Name)
                : f.FieldType == typeof(Shader) ? new Shader { name = f.Name }
                : (typeof(Graphic).IsAssignableFrom(f.FieldType) ? new GameObject(f.Name) : go).AddComponent(f.FieldType));
        dm.externalMotionSender.client = dm.uosc;
        dm.senderVAM.client = dm.uoscVAM;
        dm.senderBlender.client = dm.uoscBlender;
        dm.mopsender.client = dm.ueosc;
        foreach (var s in new[] { dm.externalMotionSender, dm.senderVAM, dm.senderBlender, dm.mopsender })
        {
            s.avatar = animator;
            s.face = dm.fcr;
            s.enabled = s.client.enabled = false;
        }
        dm.lls.face = dm.iclonesender.face = dm.fcr;
        dm.lls.enabled = false;
        dm.iclonesender.avatar = animator;
        dm.udpr.body = dm.dac;
        dm.udpr.face = dm.fcr;
        dm.udpr.manager = dm;
        dm.bec.program = Path.Combine(AppContext.BaseDirectory, "Backend");
        return dm;
    }

    /// <summary>"C" or "L" is that key pressed; "Method [arg]" calls that public method of the manager.</summary>
    public static void Type(DollarsManager dm, string line)
    {
        var words = line.Trim().Split(' ', 2);
        if (words[0] == "C" || words[0] == "L")
        {
            Input.keysDown.Add(Enum.Parse<KeyCode>(words[0]));
            return;
        }
        var method = typeof(DollarsManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).FirstOrDefault(m =>
            m.Name == words[0] && m.GetParameters().Length == words.Length - 1 &&
            m.GetParameters().All(p => new[] { typeof(bool), typeof(int), typeof(float), typeof(string) }.Contains(p.ParameterType)));
        try
        {
            method.Invoke(dm, method.GetParameters().Select(p => Convert.ChangeType(words[1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
        }
        catch (Exception e)
        {
            Console.WriteLine("Not a command: " + line + " (" + (e.InnerException ?? e).Message + ")");
        }
    }

    public static void Main()
    {
        var dm = Build();
        var lines = new BlockingCollection<string>();
        var done = new SemaphoreSlim(0);
        // A line is read only once the one before it has been handled, so the file dialog reads the line after its command.
        new Thread(() =>
        {
            for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                lines.Add(line);
                done.Wait();
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        var stop = false;
        Console.CancelKeyPress += (s, e) => e.Cancel = stop = true;
        while (!Application.quitting)
        {
            var typed = lines.TryTake(out var line);
            if (typed)
                Type(dm, line);
            Engine.Frame();
            if (typed)
                done.Release();
            if (stop || lines.IsCompleted)
                Application.Quit();
            Thread.Sleep(1000 / Application.targetFrameRate);
        }
    }
}
