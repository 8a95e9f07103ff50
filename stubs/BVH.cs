// Replacements of the BVH tools: BVHRecorder records the humanoid bones each frame while capturing and writes a BVH file;
// BVHAnimationLoader parses a BVH file, maps its joints to the avatar's bones by name and plays its frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using static System.FormattableString;

public class BVHRecorder : MonoBehaviour
{
    public Animator targetAvatar;
    public Transform rootBone;
    public bool scripted, blender, enforceHumanoidBones, capturing;
    public string filename;
    List<Transform> bones = new List<Transform>();
    string hierarchy;
    readonly StringBuilder motion = new StringBuilder();
    int frames;

    public void getBones() =>
        bones = Enum.GetValues<HumanBodyBones>().Where(b => b != HumanBodyBones.LastBone).Select(targetAvatar.GetBoneTransform).Where(t => t != null).ToList();

    /// <summary>Orders the bones depth first from the root bone, as their channels stand in the file.</summary>
    public void buildSkeleton()
    {
        var found = bones;
        bones = new List<Transform>();
        void Walk(Transform t)
        {
            bones.Add(t);
            t.children.Where(found.Contains).ToList().ForEach(Walk);
        }
        Walk(rootBone);
    }

    public void genHierarchy()
    {
        var s = new StringBuilder("HIERARCHY\n");
        void Write(Transform t, string tab)
        {
            var p = t.localPosition;
            s.Append(Invariant($"{tab}{(t == rootBone ? "ROOT" : "JOINT")} {t.name}\n{tab}{{\n{tab}\tOFFSET {p.x} {p.y} {p.z}\n{tab}\tCHANNELS "));
            s.Append(t == rootBone ? "6 Xposition Yposition Zposition" : "3").Append(" Zrotation Xrotation Yrotation\n");
            var children = t.children.Where(bones.Contains).ToList();
            children.ForEach(c => Write(c, tab + "\t"));
            if (children.Count == 0)
                s.Append($"{tab}\tEnd Site\n{tab}\t{{\n{tab}\t\tOFFSET 0 0 0\n{tab}\t}}\n");
            s.Append(tab + "}\n");
        }
        Write(rootBone, "");
        hierarchy = s.ToString();
    }

    void Update()
    {
        if (!capturing)
            return;
        var p = rootBone.localPosition;
        motion.Append(Invariant($"{p.x} {p.y} {p.z}"));
        foreach (var e in bones.Select(b => b.localRotation.eulerAngles))
            motion.Append(Invariant($" {e.z} {e.x} {e.y}"));
        motion.Append('\n');
        frames++;
    }

    /// <summary>An empty filename saves under a new dated name next to settings.json.</summary>
    public void saveBVH()
    {
        var path = filename != "" ? filename : Path.GetFullPath(Application.dataPath + "/../" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".bvh");
        File.WriteAllText(path, hierarchy + Invariant($"MOTION\nFrames: {frames}\nFrame Time: {1f / Application.targetFrameRate}\n") + motion);
        Debug.Log("Saved " + path);
    }

    public void clearCapture()
    {
        motion.Clear();
        frames = 0;
    }
}

public class BVHAnimationLoader : MonoBehaviour
{
    public struct FakeDictionary
    {
        public string bvhName, targetName;
    }

    public Animator targetAvatar;
    public string clipName, filename;
    public bool blender;
    public FakeDictionary[] boneRenamingMap;
    public Animation anim;
    readonly List<(string name, string[] channels)> joints = new List<(string, string[])>();
    readonly List<float[]> frames = new List<float[]>();
    Transform[] targets;
    float frameTime, time;

    /// <summary>Throws on a file that is not BVH.</summary>
    public void parseFile()
    {
        var words = new Queue<string>(File.ReadAllText(filename).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        void Expect(string word)
        {
            if (words.Dequeue() != word)
                throw new FormatException("Expected " + word);
        }
        float Number() => float.Parse(words.Dequeue(), CultureInfo.InvariantCulture);
        Expect("HIERARCHY");
        for (var word = words.Dequeue(); word != "MOTION"; word = words.Dequeue())
        {
            if (word == "ROOT" || word == "JOINT")
                joints.Add((words.Dequeue(), null));
            else if (word == "CHANNELS")
                joints[^1] = (joints[^1].name, Enumerable.Range(0, int.Parse(words.Dequeue())).Select(_ => words.Dequeue()).ToArray());
        }
        Expect("Frames:");
        var count = int.Parse(words.Dequeue());
        Expect("Frame");
        Expect("Time:");
        frameTime = Number();
        for (int f = 0; f < count; f++)
            frames.Add(joints.SelectMany(j => j.channels).Select(_ => Number()).ToArray());
        if (joints.Count == 0 || frames.Count == 0 || words.Count > 0)
            throw new FormatException("Not a BVH file: " + filename);
    }

    /// <summary>Each joint drives the avatar's bone of its name, or of the target name where the map renames it.</summary>
    public void loadAnimation()
    {
        targets = joints.Select(j => boneRenamingMap.FirstOrDefault(m => m.bvhName == j.name).targetName ?? j.name)
            .Select(n => Enum.TryParse<HumanBodyBones>(n, out var bone) ? targetAvatar.GetBoneTransform(bone) : null).ToArray();
        // Unlike the BVH Tools loader, which builds an AnimationClip and adds it to this
        // Animation, this stub builds no clip; Update sets the bones from the parsed frames
        // itself.
        anim = GetComponent<Animation>() ?? gameObject.AddComponent<Animation>();
        time = 0;
    }

    public void stopAnimation() => anim?.Stop();

    void Update()
    {
        if (anim == null || !anim.isPlaying)
            return;
        var values = frames[(int)(time / frameTime) % frames.Count];
        time += Time.deltaTime;
        int v = 0;
        for (int j = 0; j < joints.Count; j++)
        {
            var channel = joints[j].channels.ToDictionary(c => c, c => values[v++]);
            if (targets[j] == null)
                continue;
            if (channel.ContainsKey("Xposition"))
                targets[j].localPosition = new Vector3(channel["Xposition"], channel["Yposition"], channel["Zposition"]);
            targets[j].localRotation = Quaternion.Euler(channel["Xrotation"], channel["Yrotation"], channel["Zrotation"]);
        }
    }
}
