using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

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
/// The program as its users start it (Player.exe under mono), driven through its console.
/// </summary>
public sealed class Program : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    int mark;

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

    public string Output
    {
        get { lock (output) { return output.ToString(); } }
    }

    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>
    /// Waits until the output since the last wait holds text, and returns that output.
    /// </summary>
    public string WaitFor(string text, double seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            string all = Output;
            int found = all.IndexOf(text, mark, StringComparison.Ordinal);
            if (found >= 0)
            {
                string since = all.Substring(mark, found + text.Length - mark);
                mark = found + text.Length;
                return since;
            }
            if (DateTime.Now > end || process.HasExited)
            {
                throw new TimeoutException("\"" + text + "\" did not show. Output:\n" + all.Substring(Math.Max(0, all.Length - 6000)));
            }
            Thread.Sleep(50);
        }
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
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            string screen = Screen();
            if (screen.Contains(text) == shows || DateTime.Now > end)
            {
                return screen;
            }
            Thread.Sleep(200);
        }
    }

    public void Click(string text)
    {
        ScreenWith("\"" + text + "\"");
        Send("click " + text);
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

    public void Dispose()
    {
        if (!process.HasExited && !Quit())
        {
            process.Kill();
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
}
