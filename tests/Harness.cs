using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// The program and the stand-in service are slow to start and share the link server's port, so
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The stand-in service on a free port of 127.0.0.1, serving a copy of its sample data that a test
/// may change.
/// </summary>
public sealed class Service : IDisposable
{
    public readonly int Port = FreePort();
    public readonly string Data = Harness.TempFolder();
    public readonly StandInService Stand;

    public Service()
    {
        Harness.Copy(Path.Combine(Harness.Bin, "data"), Data);
        Stand = new StandInService(Data, Port);
        Stand.Start();
    }

    public string Soundset(string file)
    {
        return Path.Combine(Data, "chapter/sample-soundset/fantasy", file);
    }

    // The soundset list that the player asks for.
    public string ListFile
    {
        get { return Path.Combine(Data, "account/chapters/fantasy/1.2.1/index.xml"); }
    }

    // Adds a soundset (its ChapterOptions element) at the end of the list.
    public void AddSoundset(string options)
    {
        Harness.Edit(ListFile, "  </Chapters>", options + "  </Chapters>");
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Stand.Stop();
    }
}

/// <summary>
/// A scene of the start driven through its console: the commands sent to it, and what it prints.
/// </summary>
public abstract class SceneConsole : IDisposable
{
    int mark;

    public abstract string Output { get; }

    public abstract void Send(string command);

    // The index of text in the output from index from, once it is there; -1 if it does not come
    // within the given seconds.
    protected abstract int Find(string text, int from, double seconds);

    public abstract void Dispose();

    /// <summary>
    /// Waits until the output since the last wait holds text, and returns that output.
    /// </summary>
    public string WaitFor(string text, double seconds = 30)
    {
        int found = Find(text, mark, seconds);
        string all = Output;
        if (found < 0)
        {
            throw new TimeoutException("\"" + text + "\" did not show. Output:\n" + all.Substring(Math.Max(0, all.Length - 6000)));
        }
        string since = all.Substring(mark, found + text.Length - mark);
        mark = found + text.Length;
        return since;
    }

    /// <summary>
    /// What the last frame showed.
    /// </summary>
    public string Screen()
    {
        Send("screen");
        WaitFor("-- screen");
        return WaitFor("-- end of screen --");
    }

    /// <summary>
    /// Waits until the screen shows text (or, with shows false, no longer shows it).
    /// </summary>
    public string ScreenWith(string text, bool shows = true, double seconds = 30)
    {
        return ScreenWhere(screen => screen.Contains(text) == shows, seconds);
    }

    // Waits until the screen is as wanted, and returns it (as it is then, wanted or not).
    string ScreenWhere(Func<string, bool> wanted, double seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            string screen = Screen();
            if (wanted(screen) || DateTime.Now > end)
            {
                return screen;
            }
            // The scene runs a little before the next look.
            Send("wait 0.2");
        }
    }

    // Waits until the screen shows text, and fails if it does not.
    public string Shows(string text, double seconds = 30)
    {
        string screen = ScreenWith(text, true, seconds);
        Assert.Contains(text, screen);
        return screen;
    }

    // Waits until the screen no longer shows text, and fails if it still does.
    public string Hides(string text, double seconds = 30)
    {
        string screen = ScreenWith(text, false, seconds);
        Assert.DoesNotContain(text, screen);
        return screen;
    }

    /// <summary>
    /// Clicks the GUI control of that text (the screen shows it in quotes) or the uGUI button of
    /// that name (the screen shows "button NAME"), once the screen shows it.
    /// </summary>
    public void Click(string text)
    {
        Regex button = new Regex("^button " + Regex.Escape(text) + "( |$)", RegexOptions.Multiline);
        ScreenWhere(screen => screen.Contains("\"" + text + "\"") || button.IsMatch(screen));
        Send("click " + text);
    }

    // Clicks a control at the given fraction of its width (sliders take the value there).
    public void ClickAt(int[] rect, double across = 0.5)
    {
        Send("click " + (int)(rect[0] + rect[2] * across) + " " + (rect[1] + rect[3] / 2));
    }

    // Clicks the icon button (no text) of the given style.
    public void ClickIcon(string style)
    {
        ClickAt(Harness.Rects(Shows("[" + style + "]"), "button \"\" [" + style + "]")[0]);
    }

    // The user agreement of a first start, accepted once the list has loaded behind it.
    public void Accept()
    {
        Shows("button \"Sample SoundSet\"");
        Send("click Accept");
        ScreenWith("User Agreement", false);
    }

    // Accepts the user agreement of a first start and installs the sample soundset.
    public void Install()
    {
        Accept();
        Click("Install this SoundSet (124.8KB)");
        Ready();
    }

    /// <summary>
    /// Waits until moods and elements take clicks: the samples are loaded (the panel is masked
    /// while they load, and shows unmasked for a frame before).
    /// </summary>
    public void Ready()
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        int ready = 0;
        while (ready < 2)
        {
            string screen = Screen();
            ready = screen.Contains("button \"Calm\"") && screen.Contains("button \"Play\"") ? ready + 1 : 0;
            Assert.True(DateTime.Now < end, "the installed soundset did not show:\n" + screen);
            Thread.Sleep(300);
        }
    }
}

/// <summary>
/// The program as its users start it (Player.exe under mono), driven through its console.
/// </summary>
public sealed class Program : SceneConsole
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Program(string scene, int port, string dataPath, string domain = "127.0.0.1")
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "Player.exe " + scene)
        {
            WorkingDirectory = Harness.Bin,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["FENTETEC_SCHEME"] = "http";
        info.EnvironmentVariables["FENTETEC_DOMAIN"] = domain;
        info.EnvironmentVariables["FENTETEC_PORT"] = ":" + port;
        info.EnvironmentVariables["FENTETEC_PORT_WS"] = ":" + port;
        info.EnvironmentVariables["UNITY_PERSISTENT_DATA_PATH"] = dataPath;
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
        process.ErrorDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public override string Output
    {
        get { lock (output) { return output.ToString(); } }
    }

    public override void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    protected override int Find(string text, int from, double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            int found = Output.IndexOf(text, from, StringComparison.Ordinal);
            if (found >= 0 || DateTime.Now > end || process.HasExited)
            {
                return found;
            }
            Thread.Sleep(50);
        }
    }

    public bool Quit(double seconds = 20)
    {
        Send("quit");
        return process.WaitForExit((int)(seconds * 1000));
    }

    /// <summary>
    /// Whether the program ends by itself within the given seconds.
    /// </summary>
    public bool Exits(double seconds = 20)
    {
        return process.WaitForExit((int)(seconds * 1000));
    }

    public override void Dispose()
    {
        if (!process.HasExited && !Quit())
        {
            process.Kill();
        }
    }
}

/// <summary>
/// A scene of the start run in the test's own process, in an application domain of its own (the
/// program's static state goes with it), driven by the same console commands; for what only code
/// in the program can set or read. Frames run only while it is driven.
/// </summary>
public sealed class InProcessPlayer : SceneConsole
{
    readonly AppDomain domain;
    readonly Scene scene;

    // With sceneName null, no scene: the engine loop and the data folder only.
    public InProcessPlayer(string sceneName, int port, string dataPath)
    {
        domain = AppDomain.CreateDomain("player", null, AppDomain.CurrentDomain.SetupInformation);
        scene = (Scene)domain.CreateInstanceAndUnwrap(typeof(Scene).Assembly.FullName, typeof(Scene).FullName);
        scene.Load(sceneName, port, dataPath);
    }

    public override string Output
    {
        get { return scene.Output; }
    }

    // Runs the command, then a few frames.
    public override void Send(string command)
    {
        scene.Execute(command);
    }

    protected override int Find(string text, int from, double seconds)
    {
        return scene.RunUntil(text, from, (float)seconds);
    }

    /// <summary>
    /// Runs code in the program's domain: a static method, a lambda that captures nothing, or a
    /// method of a [Serializable] object (it goes there as a copy).
    /// </summary>
    public void Run(Action code)
    {
        scene.Run(code);
    }

    public T Run<T>(Func<T> code)
    {
        return scene.Run(code);
    }

    // Runs frames until condition (checked in the test's domain) holds; false if it does not
    // within the given seconds.
    public bool RunUntil(Func<bool> condition, double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
            {
                return false;
            }
            Send("wait 0.1");
        }
        return true;
    }

    public override void Dispose()
    {
        scene.Quit();
        AppDomain.Unload(domain);
    }

    /// <summary>
    /// The scene inside its application domain.
    /// </summary>
    public sealed class Scene : MarshalByRefObject
    {
        readonly StringBuilder output = new StringBuilder();
        TextWriter writer;

        public void Load(string sceneName, int port, string dataPath)
        {
            writer = TextWriter.Synchronized(new StringWriter(output));
            Console.SetOut(writer);
            Console.SetError(writer);
            string[] names = { "FENTETEC_SCHEME", "FENTETEC_DOMAIN", "FENTETEC_PORT", "FENTETEC_PORT_WS", "UNITY_PERSISTENT_DATA_PATH" };
            string[] values = { "http", "127.0.0.1", ":" + port, ":" + port, dataPath };
            string[] saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
            for (int i = 0; i < names.Length; i++)
            {
                Environment.SetEnvironmentVariable(names[i], values[i]);
            }
            // The data folder is fixed at its first use: here, with no scene.
            _ = Application.persistentDataPath;
            // As the start registers them.
            EngineLoop.RegisterScene("player", global::Start.BuildPlayer);
            EngineLoop.RegisterScene("online", global::Start.BuildOnlinePlayer);
            if (sceneName != null)
            {
                EngineLoop.LoadScene(sceneName);
            }
            // The first frame starts the scene, which reads the environment.
            EngineLoop.Frame();
            for (int i = 0; i < names.Length; i++)
            {
                Environment.SetEnvironmentVariable(names[i], saved[i]);
            }
        }

        public string Output
        {
            get
            {
                lock (writer)
                {
                    return output.ToString();
                }
            }
        }

        public void Execute(string command)
        {
            EngineLoop.Execute(command);
            EngineLoop.RunFor(0.1f);
        }

        // Runs frames until the output from index from holds text; its index, or -1.
        public int RunUntil(string text, int from, float seconds)
        {
            EngineLoop.RunUntil(() => Output.IndexOf(text, from, StringComparison.Ordinal) >= 0, seconds);
            return Output.IndexOf(text, from, StringComparison.Ordinal);
        }

        public void Run(Action code)
        {
            code();
        }

        public T Run<T>(Func<T> code)
        {
            return code();
        }

        public void Quit()
        {
            Application.Quit();
            EngineLoop.Frame();
        }
    }
}

public static class Harness
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string TempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "player-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    // A first start on the data folder that installs the sample soundset; the player runs on.
    public static Program Installed(Service service, string data)
    {
        Program player = new Program("player", service.Port, data);
        player.Install();
        return player;
    }

    // Replaces text in a data file, which must hold it.
    public static void Edit(string file, string from, string to)
    {
        string text = File.ReadAllText(file);
        Assert.Contains(from, text);
        File.WriteAllText(file, text.Replace(from, to));
    }

    /// <summary>
    /// The rects (x, y, w, h) of the controls whose screen line starts with start, in drawing order.
    /// </summary>
    public static List<int[]> Rects(string screen, string start)
    {
        return screen.Split('\n').Where(line => line.StartsWith(start, StringComparison.Ordinal))
            .Select(line => Regex.Match(line, @" at (-?\d+),(-?\d+) (\d+)x(\d+)\s*$"))
            .Where(m => m.Success)
            .Select(m => Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray())
            .ToList();
    }

    public static string Base64Url(string text)
    {
        return Base64Url(Encoding.UTF8.GetBytes(text));
    }

    public static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
