// Stand-in of the Unity engine: only the members that the project calls, plus Engine.Frame, which runs one frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static void Destroy(Object o)
        {
            o.destroyed = true;
            if (o is Component c)
                c.gameObject.components.Remove(c);
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public Transform transform;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour b)
                Engine.behaviours.Add(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public void Invoke(string method, float time) => Engine.invokes.Add((this, method, Time.time + time));
        public void CancelInvoke(string method) => Engine.invokes.RemoveAll(i => i.b == this && i.method == method);
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        internal List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest, LastBone
    }

    /// <summary>Finds each humanoid bone as the transform under it that bears the bone's name.</summary>
    public class Animator : Behaviour
    {
        public Transform GetBoneTransform(HumanBodyBones bone) => Find(transform, bone.ToString());

        static Transform Find(Transform t, string name) =>
            t.name == name ? t : t.children.Select(c => Find(c, name)).FirstOrDefault(f => f != null);
    }

    public class Animation : Behaviour
    {
        public bool isPlaying;
        public bool Play(string clip) => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class SkinnedMeshRenderer : Behaviour
    {
    }

    public class Shader : Object
    {
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    /// <summary>Euler angles in degrees, applied z, then x, then y, as the engine does.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        const float Deg = MathF.PI / 180;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Quaternion Euler(float x, float y, float z) => From(N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            From(N.Quaternion.Slerp(new N.Quaternion(a.x, a.y, a.z, a.w), new N.Quaternion(b.x, b.y, b.z, b.w), t));

        public Vector3 eulerAngles => new Vector3(
            MathF.Asin(Math.Clamp(2 * (w * x - y * z), -1, 1)) / Deg,
            MathF.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y)) / Deg,
            MathF.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z)) / Deg);
    }

    public enum KeyCode
    {
        C,
        L
    }

    public static class Input
    {
        public static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Time
    {
        public static float deltaTime, time;
    }

    public static class Application
    {
        public static string dataPath = Path.Combine(Environment.CurrentDirectory, "Data");
        public static int targetFrameRate = 60;
        public static bool quitting;

        public static void OpenURL(string url) => Console.WriteLine("Open " + url);

        public static void Quit()
        {
            if (quitting)
                return;
            quitting = true;
            Engine.behaviours.ForEach(b => Engine.Call(b, "OnApplicationQuit"));
        }
    }

    public static class Screen
    {
        public static void SetResolution(int width, int height, bool fullscreen)
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    /// <summary>Kept as key=value lines in prefs.txt beside settings.json.</summary>
    public static class PlayerPrefs
    {
        static string File => Path.GetFullPath(Application.dataPath + "/../prefs.txt");
        internal static Dictionary<string, string> prefs;

        public static void DeleteKey(string key)
        {
            prefs ??= System.IO.File.Exists(File) ? System.IO.File.ReadLines(File).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
            prefs.Remove(key);
        }

        public static void Save() => System.IO.File.WriteAllLines(File, prefs.Select(p => p.Key + "=" + p.Value));
    }

    public class WebCamTexture
    {
        public static string[] devices = new string[0];
    }

    public static class Random
    {
    }

    /// <summary>Runs the frames: Start once, Update on enabled behaviours of active objects, then due Invoke calls.</summary>
    public static class Engine
    {
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<(MonoBehaviour b, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();

        public static void Reset()
        {
            behaviours.Clear();
            invokes.Clear();
            Input.keysDown.Clear();
            Time.time = 0;
            PlayerPrefs.prefs = null;
            Application.quitting = false;
        }

        public static void Frame()
        {
            Time.deltaTime = 1f / Application.targetFrameRate;
            Time.time += Time.deltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var b in behaviours.Where(b => !b.started && b.enabled && b.gameObject.activeInHierarchy).ToList())
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours.Where(b => b.started && b.enabled && b.gameObject.activeInHierarchy).ToList())
                Call(b, "Update");
            foreach (var i in invokes.Where(i => i.time <= Time.time).ToList())
            {
                invokes.Remove(i);
                Call(i.b, i.method);
            }
            Input.keysDown.Clear();
        }

        internal static void Call(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null)
                    continue;
                try
                {
                    m.Invoke(o, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.Log(e.InnerException);
                }
                return;
            }
        }
    }
}
