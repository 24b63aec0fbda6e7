// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// the player loop and scenes, and the engine's static services (time, input, application,
// screen, device, logging, preferences), the camera and the device bridge.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UnityEngine
{
    // The player loop: scenes, frames, destroys, coroutines and messages (the console is in
    // Console.cs).
    public static partial class EngineLoop
    {
        private static readonly List<KeyValuePair<string, Action>> s_Scenes = new List<KeyValuePair<string, Action>>();
        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly object s_OutLock = new object();
        private static int s_PendingLevel = -1;
        private static bool s_QuitRequested;
        private static bool s_HasQuit;

        // The scene's index is the order of registration.
        public static void RegisterScene(string name, Action build) => s_Scenes.Add(new KeyValuePair<string, Action>(name, build));

        public static void LoadScene(string name) => LoadScene(SceneIndex(name));

        // Destroys every object of the current scene, then builds the new one.
        public static void LoadScene(int index)
        {
            if (index < 0 || index >= s_Scenes.Count)
            {
                Debug.LogError("Scene " + index + " couldn't be loaded because it has not been registered.");
                return;
            }
            DestroyAll();
            s_QuitRequested = false;
            s_HasQuit = false;
            s_Scenes[index].Value();
        }

        // Frames in real time until the application quits; commands are read on a background
        // thread and run here between frames, one a frame.
        public static void Run(TextReader commands)
        {
            var queue = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                for (string line; (line = commands.ReadLine()) != null;)
                {
                    queue.Enqueue(line);
                }
            });
            reader.IsBackground = true;
            reader.Start();
            s_Running = true;
            try
            {
                while (!s_HasQuit)
                {
                    float start = Time.realtimeSinceStartup;
                    string line;
                    while (Time.realtimeSinceStartup >= s_HoldUntil && queue.TryDequeue(out line))
                    {
                        if (IsCommand(line))
                        {
                            Execute(line);
                            break;
                        }
                    }
                    Frame();
                    Pace(start);
                }
            }
            finally
            {
                s_Running = false;
            }
        }

        // One frame: Start, Update, coroutines, OnGUI, then the end of the frame.
        public static void Frame()
        {
            if (s_HasQuit)
            {
                return;
            }
            Time.NextFrame();
            Input.NextFrame();
            foreach (Behaviour b in Behaviours().Where(b => b.m_Live && !b.m_Started))
            {
                b.m_Started = true;
                Messages.Send(b, "Start");
            }
            foreach (Behaviour b in Behaviours().Where(b => b.m_Live && b.m_Started))
            {
                Messages.Send(b, "Update");
            }
            foreach (AudioSource source in Behaviours().OfType<AudioSource>())
            {
                source.CheckEnd();
            }
            RunCoroutines();
            var onGUI = new List<Action>();
            foreach (Behaviour b in Behaviours().Where(b => b.m_Live && Messages.Find(b.GetType(), "OnGUI") != null))
            {
                onGUI.Add(() =>
                {
                    if (b.m_Live)
                    {
                        Messages.Send(b, "OnGUI");
                    }
                });
            }
            GUIDriver.RunFrame(onGUI);
            EndOfFrame();
        }

        // Frames in real time for the given seconds (or until the application quits).
        public static void RunFor(float seconds) => RunUntil(() => false, seconds);

        // Frames in real time until cond is true; false if it is not within the timeout.
        public static bool RunUntil(Func<bool> cond, float timeoutSeconds)
        {
            float end = Time.realtimeSinceStartup + timeoutSeconds;
            while (!cond())
            {
                if (s_HasQuit || Time.realtimeSinceStartup >= end)
                {
                    return false;
                }
                float start = Time.realtimeSinceStartup;
                Frame();
                Pace(start);
            }
            return true;
        }

        // One line to standard output, flushed (readers may be at the end of a pipe).
        internal static void Print(string line)
        {
            lock (s_OutLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        internal static void Register(GameObject go) => s_Objects.Add(go);
        internal static void Unregister(GameObject go) => s_Objects.Remove(go);
        internal static void AddCoroutine(Coroutine co) => s_Coroutines.Add(co);
        internal static void RequestQuit() => s_QuitRequested = true;

        internal static void QueueDestroy(Object obj)
        {
            if (!s_DestroyQueue.Contains(obj))
            {
                s_DestroyQueue.Add(obj);
            }
        }

        // Application.LoadLevel: at the end of the frame.
        internal static void RequestLevel(int index)
        {
            if (index < 0 || index >= s_Scenes.Count)
            {
                Debug.LogError("Level " + index + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            s_PendingLevel = index;
        }

        // Every live GameObject, parents before children (the scene's hierarchy order).
        internal static List<GameObject> ObjectsInHierarchy() =>
            s_Objects.Where(go => go.transform.parent == null).SelectMany(go => go.Tree()).ToList();

        // The behaviours of every live GameObject, a snapshot.
        internal static List<Behaviour> Behaviours() => s_Objects.SelectMany(go => go.m_Components).OfType<Behaviour>().ToList();

        internal static int SceneIndex(string name) => s_Scenes.FindIndex(s => s.Key == name);

        // A coroutine resumes when what it waits for is there; it ends with its object.
        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                MonoBehaviour owner = co.m_Owner;
                if (!co.m_Done && (owner.m_Destroyed || owner.m_Dying || !owner.gameObject.activeInHierarchy))
                {
                    co.m_Done = true;
                }
                if (!co.m_Done && co.Ready())
                {
                    co.Step();
                }
            }
            s_Coroutines.RemoveAll(co => co.m_Done);
        }

        private static void EndOfFrame()
        {
            while (s_DestroyQueue.Count > 0)
            {
                Object[] doomed = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in doomed)
                {
                    o.DestroyNow();
                }
            }
            if (s_PendingLevel >= 0)
            {
                LoadScene(s_PendingLevel);
            }
            if (s_QuitRequested && !s_HasQuit)
            {
                foreach (Behaviour b in Behaviours().Where(b => b.m_Live))
                {
                    Messages.Send(b, "OnApplicationQuit");
                }
                DestroyAll();
                PlayerPrefs.Save();
                s_HasQuit = true;
            }
        }

        private static void DestroyAll()
        {
            foreach (GameObject go in s_Objects.Where(go => go.transform.parent == null).ToArray())
            {
                go.DestroyNow();
            }
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            s_PendingLevel = -1;
        }

        private static void Pace(float frameStart)
        {
            // A targetFrameRate of -1 or 0 paces at 60 frames a second, and
            // QualitySettings.vSyncCount is ignored. In Unity, targetFrameRate has no effect on
            // desktop while vSyncCount is above zero.
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            int sleep = (int)((frameStart + 1f / rate - Time.realtimeSinceStartup) * 1000f);
            if (sleep > 0)
            {
                Thread.Sleep(sleep);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        // Seconds since the start, at the beginning of this frame.
        public static float time { get; private set; }
        /// <summary>
        /// Time has no timeScale here: time follows the real clock at each frame start, and
        /// fixedTime simply equals time. In Unity, fixedTime advances in steps of fixedDeltaTime.
        /// </summary>
        public static float fixedTime => time;
        // The duration of the last frame.
        public static float deltaTime { get; private set; }
        /// <summary>
        /// frameCount and realtimeSinceStartup are internal in this stub, while Unity makes both
        /// public.
        /// </summary>
        internal static int frameCount { get; private set; }
        internal static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        internal static void NextFrame()
        {
            float now = realtimeSinceStartup;
            deltaTime = now - time;
            time = now;
            frameCount++;
        }
    }

    public struct Touch
    {
        public Vector2 position { get; }
        public Vector2 deltaPosition { get; }
        public float deltaTime { get; }
        public TouchPhase phase { get; }
    }

    public static class Input
    {
        // Keys pressed since the last frame, and those down in this frame.
        private static readonly HashSet<KeyCode> s_Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        // The engine's names where they are not the lowercase KeyCode name.
        private static readonly Dictionary<KeyCode, string> s_Names = new Dictionary<KeyCode, string>
        {
            { KeyCode.Plus, "+" }, { KeyCode.Minus, "-" }, { KeyCode.Equals, "=" }, { KeyCode.BackQuote, "`" },
            { KeyCode.KeypadPlus, "[+]" }, { KeyCode.UpArrow, "up" }, { KeyCode.DownArrow, "down" },
            { KeyCode.RightArrow, "right" }, { KeyCode.LeftArrow, "left" }
        };

        // A desktop: no touches.
        public static int touchCount => 0;

        public static Touch GetTouch(int index)
        {
            throw new ArgumentException("Index out of bounds.");
        }

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        // By the engine's key name: "a", "1", "escape", "return", "up", "[+]" ...
        public static bool GetKeyDown(string name)
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key != KeyCode.None && KeyName(key) == name)
                {
                    return s_Down.Contains(key);
                }
            }
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        internal static void PressKey(KeyCode key) => s_Pressed.Add(key);

        internal static void NextFrame()
        {
            s_Down.Clear();
            s_Down.UnionWith(s_Pressed);
            s_Pressed.Clear();
        }

        private static string KeyName(KeyCode key)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                return ((char)key).ToString();
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return (key - KeyCode.Alpha0).ToString();
            }
            string name;
            return s_Names.TryGetValue(key, out name) ? name : key.ToString().ToLowerInvariant();
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static LogCallback s_LogCallback;
        private static string s_PersistentDataPath;

        // UNITY_PERSISTENT_DATA_PATH if set, else a per-user folder named after the program.
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName));
                    }
                    Directory.CreateDirectory(path);
                    s_PersistentDataPath = path;
                }
                return s_PersistentDataPath;
            }
        }

        /// <summary>
        /// platform is always LinuxPlayer and isEditor always false, whatever the host. Unity
        /// reports the platform actually running, and isEditor is true inside the editor.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static string unityVersion => "stand-in";
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        // No browser is started: the URL is printed.
        public static void OpenURL(string url) => EngineLoop.Print("OpenURL: " + url);
        public static void Quit() => EngineLoop.RequestQuit();
        public static void LoadLevel(int index) => EngineLoop.RequestLevel(index);
        public static void LoadLevel(string name) => EngineLoop.RequestLevel(EngineLoop.SceneIndex(name));
        public static void RegisterLogCallback(LogCallback handler) => s_LogCallback = handler;

        // There is no web page around the player: the calls are printed.
        public static void ExternalCall(string functionName, params object[] args) =>
            EngineLoop.Print("ExternalCall: " + functionName + "(" + string.Join(", ", args) + ")");
        public static void ExternalEval(string script) => EngineLoop.Print("ExternalEval: " + script);
    }

    // Each message is one line on standard output, and goes to the registered log callback.
    public static class Debug
    {
        [ThreadStatic]
        private static bool t_InCallback;

        /// <summary>
        /// Always false here. Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, "", message);
        public static void LogWarning(object message) => Write(LogType.Warning, "Warning: ", message);
        public static void LogError(object message) => Write(LogType.Error, "Error: ", message);
        public static void LogException(Exception exception) => LogException(exception, null);

        // The line names the exception and where it was thrown.
        public static void LogException(Exception exception, Object context)
        {
            string condition = exception.GetType().Name + ": " + exception.Message;
            string stackTrace = exception.StackTrace ?? "";
            string top = stackTrace.Split('\n')[0].Trim();
            Print(LogType.Exception, "Exception: " + condition + (top.Length > 0 ? " (" + top + ")" : ""), condition, stackTrace);
        }

        private static void Write(LogType type, string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Print(type, prefix + text, text, "");
        }

        private static void Print(LogType type, string line, string condition, string stackTrace)
        {
            EngineLoop.Print(line);
            Application.LogCallback callback = Application.s_LogCallback;
            if (callback == null || t_InCallback)
            {
                return;
            }
            t_InCallback = true;
            try
            {
                callback(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                EngineLoop.Print("Exception in log callback: " + e.Message);
            }
            finally
            {
                t_InCallback = false;
            }
        }
    }

    // Kept in PlayerPrefs.txt in persistentDataPath, one "type<TAB>key<TAB>value" a line (tabs,
    // line breaks and backslashes escaped with a backslash); read at the first access.
    public static class PlayerPrefs
    {
        /// <summary>
        /// Unity keeps these values in the platform's own store, such as the registry on Windows or
        /// a plist on macOS, rather than in this text file.
        /// </summary>
        private static readonly object s_Lock = new object();
        private static Dictionary<string, object> s_Values;

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key) is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key) as string ?? defaultValue;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) => Get(key) != null;
        public static void DeleteKey(string key) => Locked(() => Values().Remove(key));

        public static void Save()
        {
            lock (s_Lock)
            {
                var sb = new StringBuilder();
                foreach (var pair in Values())
                {
                    string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                    string value = pair.Value is float ? ((float)pair.Value).ToString("R", CultureInfo.InvariantCulture) : pair.Value.ToString();
                    sb.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(value)).Append('\n');
                }
                File.WriteAllText(FilePath(), sb.ToString());
            }
        }

        private static object Get(string key) => Locked(() => Values().TryGetValue(key, out object value) ? value : null);
        private static void Set(string key, object value) => Locked(() => Values()[key] = value);
        private static string FilePath() => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static T Locked<T>(Func<T> f)
        {
            lock (s_Lock)
            {
                return f();
            }
        }

        private static Dictionary<string, object> Values()
        {
            if (s_Values != null)
            {
                return s_Values;
            }
            s_Values = new Dictionary<string, object>();
            string[] lines = File.Exists(FilePath()) ? File.ReadAllLines(FilePath()) : new string[0];
            foreach (string[] parts in lines.Select(l => l.Split('\t')).Where(p => p.Length == 3))
            {
                string value = Unescape(parts[2]);
                s_Values[Unescape(parts[1])] = parts[0] == "int" ? int.Parse(value, CultureInfo.InvariantCulture)
                    : parts[0] == "float" ? float.Parse(value, CultureInfo.InvariantCulture) : (object)value;
            }
            return s_Values;
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", m =>
            m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        // The monitor's resolution.
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        /// <summary>
        /// currentResolution is a fixed 1920x1080 and dpi a fixed 96 here, whatever the display.
        /// Unity reads both from the actual display.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Read-only and fixed here. Unity lets scripts set Screen.orientation.
        /// </summary>
        public static ScreenOrientation orientation { get; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        /// <summary>
        /// The new size applies at once here, so a later read in the same frame already sees it. In
        /// Unity, the switch happens at the end of the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        // Nothing is rendered.
        public static string graphicsDeviceName => "Null Device";
        public static string operatingSystem => Environment.OSVersion.ToString();

        // Stable for this machine and user: the MD5 of both names, in lowercase hex.
        public static string deviceUniqueIdentifier
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName));
                    return string.Concat(hash.Select(b => b.ToString("x2")));
                }
            }
        }
    }

    public static class QualitySettings
    {
        public static string[] names => new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
        public static int vSyncCount { get; set; } = 1;

        /// <summary>
        /// Always the last name here, with no SetQualityLevel. Unity returns the level chosen in
        /// the project settings or by SetQualityLevel.
        /// </summary>
        public static int GetQualityLevel() => names.Length - 1;
    }

    public static class Cursor
    {
        /// <summary>
        /// Only a stored flag here. In Unity, setting it shows or hides the system cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera of an active object.
        public static Camera main => EngineLoop.Behaviours().OfType<Camera>().FirstOrDefault(c => c.m_Live);

        /// <summary>
        /// main above takes any enabled camera on an active object and ignores the MainCamera tag
        /// that Unity requires. aspect is read-only and computed from Screen, where Unity lets
        /// scripts set it.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
    }

    // The bridge to an Android device: there is none, so each call is printed and answers default.
    public class AndroidJavaObject
    {
        private readonly string m_ClassName;

        public AndroidJavaObject(string className, params object[] args)
        {
            m_ClassName = className;
            EngineLoop.Print("AndroidJavaObject new " + className + "(" + string.Join(", ", args) + ")");
        }

        public void Call(string methodName, params object[] args) =>
            EngineLoop.Print("AndroidJavaObject " + m_ClassName + "." + methodName + "(" + string.Join(", ", args) + ")");

        public T GetStatic<T>(string fieldName)
        {
            EngineLoop.Print("AndroidJavaObject " + m_ClassName + "." + fieldName);
            return default(T);
        }
    }
}
