using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 9–12 of the player: settings, sign-in, 3rd-party app links, notifications, sample memory
/// and keep-alive.
/// </summary>
public class PlayerSettingsTests
{
    // PrivacyPolicyWindow's preference key: 1 once the user agreement is accepted.
    const string AgreementAccepted = "3ced4f3b-82d6-43cf-863d-a3ddac453733064";

    [Fact]
    public void SettingsChangeSpeakerModeUpdatesDataIntegrationAndInterfaceSize()
    {
        using (Service service = new Service())
        {
            string data = Harness.TempFolder();
            using (Program player = new Program("player", service.Port, data))
            {
                Install(player);
                // The service publishes a newer soundset than the one installed.
                string list = ListFile(service);
                File.WriteAllText(list, File.ReadAllText(list).Replace("2020-01-01T00:00:00", "2021-01-01T00:00:00"));
                ClickIcon(player, "dashboardSettingsBtn");
                string settings = See(player, "label \"Player version:\"");
                Assert.Contains("label \"" + Fentetec.PLAYER_VERSION + "\"", settings);
                Assert.DoesNotContain("update available", settings);
                player.Click("Reload");
                See(player, "label \"1 update available\"");

                player.Click("Change");
                player.Click("Mono");
                See(player, "toggle on \"Mono\"");
                player.Click("Close");
                See(player, "label \"Mono\"");

                // The first Show is the updates row's, the second the clear-data row's.
                ClickAt(Rects(player.Screen(), "button \"Show\"")[0], player);
                Assert.Contains("label \"Sample SoundSet\\n(124.8KB)\"", See(player, "button \"Install\""));
                player.Send("click Install");
                player.WaitFor("CompleteInstallation: deleting existing folder");
                player.Click("Close");

                ClickAt(Rects(See(player, "label \"Player version:\""), "button \"Show\"")[1], player);
                player.Click("Clear All");
                Assert.Contains("remove all SoundSet data", See(player, "Please confirm!"));
                player.Click("No wait...");
                player.Click("Refresh All");
                Assert.Contains("download it again", See(player, "Please confirm!"));
                player.Click("No wait...");
                player.Click("Clear Data");
                See(player, "Please confirm!");
                // The clear-data list is kept for 2 seconds: it shows afresh after that.
                player.Send("wait 2");
                player.Click("Yes!");
                Assert.DoesNotContain("button \"Calm\"", See(player, "There are no SoundSets to remove."));
                player.Click("Close");

                player.Click("Enable");
                See(player, "Click the + button above a mood or oneshot");
                player.Click("Ok");
                ClickIcon(player, "dashboardSettingsBtn");
                player.Click("Cancel");
                See(player, "3rd party app integration mode cancelled");

                float[] before = Rects(player.Screen(), "button \"\" [dashboardSettingsBtn]")[0];
                player.Click("+");
                string larger = See(player, "Interface size: 110%");
                Assert.True(Rects(larger, "button \"\" [dashboardSettingsBtn]")[0][3] > before[3]);

                player.Click("Login");
                See(player, "Sign in to Fentetec");
                player.Click("Cancel");
                ClickIcon(player, "dashboardSettingsBtn");
                player.Click("Close");
                Assert.DoesNotContain("Player version:", player.ScreenWith("Player version:", false));
            }

            using (Program player = new Program("player", service.Port, data))
            {
                player.Click("Not now...");
                Assert.Contains("Restoring speakerMode to Mono", player.Output);
                ClickIcon(player, "dashboardSettingsBtn");
                Assert.Contains("Interface size: 110%", See(player, "Player version:"));
            }
        }
    }

    [Fact]
    public void SignInTokenCheckStaysInForceAndItsLinksOpen()
    {
        using (Service service = new Service())
        {
            // A soundset to buy: a logged-in device that is not blessed is offered the blessing.
            string list = ListFile(service);
            File.WriteAllText(list, File.ReadAllText(list).Replace("<IsFree>true</IsFree>", "<IsFree>false</IsFree>"));
            string data = Harness.TempFolder();
            WritePrefs(data, "int\t" + AgreementAccepted + "\t1", "string\tAuthKey\tnot-a-key", "string\tUsername\tme@example.com");
            using (Program player = new Program("player", service.Port, data))
            {
                // The list comes without a valid signed token: the login is dropped.
                See(player, "We failed to validate your activated SoundSets");
                player.Click("Ok");
                Assert.Contains("textfield \"me@example.com\"", See(player, "Sign in to Fentetec"));
                player.Click("Register");
                player.WaitFor("OpenURL: http://127.0.0.1:" + service.Port + "/account/register/");
                player.Click("Forgot password?");
                player.WaitFor("OpenURL: http://127.0.0.1:" + service.Port + "/admin/password-reset/");
            }

            // No list keeps a login, so the login is set once the list is in, in the program's own
            // process.
            using (InProcessPlayer player = InProcessPlayer.Start(service.Port, data))
            {
                player.Click("Not now...");
                See(player, "Sample SoundSet");
                player.SetAuthKey("not-a-key");
                player.Click("Bless this device");
                player.WaitFor("OpenURL: http://127.0.0.1:" + service.Port + "/account/devices/");
                ClickAt(Rects(See(player, "[dashboardSettingsBtn]"), "button \"\" [dashboardSettingsBtn]")[0], player.Send);
                player.Click("Logout");
                Assert.False(player.IsLoggedIn());
                See(player, "button \"Login\"");
            }
        }
    }

    [Fact]
    public void SignInErrorsAnswerTokenAndEmptyFields()
    {
        using (Service service = new Service())
        using (SignInRelay relay = new SignInRelay(service.Port))
        {
            string data = Harness.TempFolder();
            WritePrefs(data, "int\t" + AgreementAccepted + "\t1");
            using (Program player = new Program("player", relay.Port, data))
            {
                player.Click("Sign In");
                string empty = See(player, "You need to enter your");
                Assert.Contains("email and password", empty);

                // The search field, then the email field.
                ClickAt(Rects(empty, "textfield")[1], player);
                player.Send("type me@example.com");
                ClickAt(Rects(empty, "password")[0], player);
                player.Send("type secret");
                player.Click("Sign In");
                See(player, "Your username and password did not match our records. Do you need to register?");

                relay.Tokenless = true;
                player.Click("Sign In");
                See(player, "Login failed. Response was invalid.");
            }
        }
    }

    [Fact]
    public void AppLinksAreCopiedAndPlayByRequestAndFile()
    {
        using (Service service = new Service())
        {
            string data = Installed(service);
            WaitForLinkPort();
            using (Program player = new Program("player", service.Port, data))
            {
                player.Click("Not now...");
                Preloaded(() => player.Output);
                See(player, "button \"Calm\"");
                Assert.DoesNotContain("Address already in use", player.Output);
                player.Send("key Equals");
                // The moods', the one-shot's and Stop's copy-link buttons.
                List<float[]> links = Rects(See(player, "[getURIButton]"), "button \"\" [getURIButton]");
                Assert.Equal(4, links.Count);
                ClickAt(links[0], player);
                player.WaitFor("Copied to clipboard: ");
                string mood = player.WaitFor("\n").Trim();
                Assert.Matches("^http://localhost:8888/moods/[^/]+/play/$", mood);
                ClickAt(links[3], player);
                string stopAll = "http://localhost:8888/stop-all/";
                player.WaitFor("Copied to clipboard: " + stopAll);

                Assert.Equal("Ok", Get(mood));
                player.WaitFor("audio: play music1.wav");
                Assert.Equal("Ok", Get(mood));
                player.WaitFor("Stop Mood: Calm");
                player.WaitFor("audio: stop music1.wav");

                string music = "http://localhost:8888/elements/" + Base64Url("sample-soundset::music");
                Get(music + "/play/");
                player.WaitFor("audio: play music1.wav");
                Get(music + "/stop/");
                player.WaitFor("Stop Element: Music");
                player.WaitFor("audio: stop music1.wav");

                Get(mood);
                player.WaitFor("audio: play music1.wav");
                Assert.Equal("Ok", Get(stopAll));
                player.WaitFor("audio: stop music1.wav");
                // Only stopping everything turns the dashboard's Stop to Stopped.
                See(player, "label \"Stopped\"");

                File.WriteAllText(Path.Combine(data, "URI", "link.txt"), mood);
                player.WaitFor("audio: play music1.wav");
                Assert.False(File.Exists(Path.Combine(data, "URI", "link.txt")));

                player.Send("key Escape");
                Assert.DoesNotContain("[getURIButton]", player.ScreenWith("[getURIButton]", false));
            }
        }
    }

    [Fact]
    public void NoticesGoSamplesArePurgedOldestFirstAndKeepAliveIsKept()
    {
        using (Service service = new Service())
        {
            string data = Harness.TempFolder();
            using (Program player = new Program("player", service.Port, data))
            {
                Install(player);
                See(player, "label \"Sample SoundSet is installed\"");
                string prefs = Prefs(data);
                Assert.Contains("\tKeepAlive\t", prefs);
                Assert.Contains("\tLastRunTime\t", prefs);
                // A notice lasts 5 seconds.
                player.ScreenWith("label \"Sample SoundSet is installed\"", false, 10);
                Assert.DoesNotContain("Sample SoundSet is installed", player.Screen());
                Assert.True(player.Quit());
            }
            Assert.DoesNotContain("\tKeepAlive\t", Prefs(data));
            Assert.Contains("\tLastRunTime\t", Prefs(data));

            // No setting sets the sample memory limit: it is set in the program's own process.
            using (InProcessPlayer player = InProcessPlayer.Start(service.Port, data))
            {
                player.Click("Not now...");
                // In this process frames run only while the player is driven.
                Preloaded(() => { player.Send("wait 0.1"); return player.Output; });
                See(player, "button \"Calm\"");
                player.Send("click Calm");
                player.WaitFor("SampleMemoryManager::sample_started: Low Tune");
                player.SetSampleMemoryLimit(0.01f);
                player.WaitFor("not purging Low Tune because it's currently playing!");

                Dictionary<string, string> titles = XDocument.Load(service.Soundset("chapter.xml")).Descendants("SoundSample")
                    .ToDictionary(s => s.Element("Uuid").Value, s => s.Element("Title").Value);
                string[] oldestFirst = Regex.Matches(player.Output, @"preload: took \d+ms to load from URL: \S+/(\w+)\.wav")
                    .Cast<Match>().Select(m => titles[m.Groups[1].Value]).Where(t => t != "Low Tune").ToArray();
                string[] purged = Regex.Matches(player.Output, @"SampleMemoryManager: purging (.+) from soundset")
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.Equal(oldestFirst, purged);
            }
        }
    }

    // Helpers

    // Waits until the screen shows text, and fails if it does not.
    static string See(Program player, string text)
    {
        string screen = player.ScreenWith(text);
        Assert.Contains(text, screen);
        return screen;
    }

    static string See(InProcessPlayer player, string text)
    {
        string screen = player.ScreenWith(text);
        Assert.Contains(text, screen);
        return screen;
    }

    // Waits until the samples are preloaded: the moods take clicks from then on.
    static void Preloaded(Func<string> output)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (true)
        {
            int loading = Regex.Matches(output(), "preload: loading from URL").Count;
            if ((loading > 0 && Regex.Matches(output(), "preload: took").Count == loading) || DateTime.Now > end)
            {
                return;
            }
            Thread.Sleep(50);
        }
    }

    static string ListFile(Service service)
    {
        return Path.Combine(service.Data, "account/chapters/fantasy/1.2.1/index.xml");
    }

    // Accepts the user agreement of a first start and installs the sample soundset.
    static void Install(Program player)
    {
        See(player, "button \"Sample SoundSet\"");
        player.Send("click Accept");
        player.Click("Install this SoundSet (124.8KB)");
        See(player, "button \"Calm\"");
    }

    // A data folder with the sample soundset installed.
    static string Installed(Service service)
    {
        string data = Harness.TempFolder();
        using (Program player = new Program("player", service.Port, data))
        {
            Install(player);
        }
        return data;
    }

    static void WritePrefs(string data, params string[] lines)
    {
        File.WriteAllText(Path.Combine(data, "PlayerPrefs.txt"), string.Join("\n", lines) + "\n");
    }

    // The PlayerPrefs file as the program last saved it.
    static string Prefs(string data)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                return File.ReadAllText(Path.Combine(data, "PlayerPrefs.txt"));
            }
            catch (IOException) when (i < 10)
            {
                Thread.Sleep(50);
            }
        }
    }

    // Each rect (x, y, w, h) of the screen's lines that begin with control.
    static List<float[]> Rects(string screen, string control)
    {
        return screen.Split('\n').Where(l => l.StartsWith(control, StringComparison.Ordinal))
            .Select(l => Regex.Match(l, @" at (-?\d+),(-?\d+) (\d+)x(\d+)\s*$"))
            .Where(m => m.Success)
            .Select(m => Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value)).ToArray())
            .ToList();
    }

    static void ClickAt(float[] rect, Program player)
    {
        ClickAt(rect, player.Send);
    }

    static void ClickAt(float[] rect, Action<string> send)
    {
        send("click " + (int)(rect[0] + rect[2] / 2) + " " + (int)(rect[1] + rect[3] / 2));
    }

    // Clicks the icon button (no text) of the given style.
    static void ClickIcon(Program player, string style)
    {
        ClickAt(Rects(See(player, "[" + style + "]"), "button \"\" [" + style + "]")[0], player);
    }

    static string Base64Url(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static string Get(string url)
    {
        using (WebClient client = new WebClient())
        {
            return client.DownloadString(url);
        }
    }

    // Other players on this machine may hold the link server's port for a while.
    static void WaitForLinkPort()
    {
        DateTime end = DateTime.Now.AddSeconds(60);
        while (true)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 8888);
                listener.Start();
                listener.Stop();
                return;
            }
            catch (SocketException) when (DateTime.Now < end)
            {
                Thread.Sleep(500);
            }
        }
    }
}

/// <summary>
/// The start's player scene run in the test's own process, in an application domain of its own
/// (the program's static state goes with it), driven by the same console commands; for what only
/// code can set: the sample memory limit, and a login once the soundset list is in.
/// </summary>
public sealed class InProcessPlayer : IDisposable
{
    readonly AppDomain domain;
    readonly Scene scene;
    int mark;

    InProcessPlayer(int port, string dataPath)
    {
        domain = AppDomain.CreateDomain("player", null, AppDomain.CurrentDomain.SetupInformation);
        scene = (Scene)domain.CreateInstanceAndUnwrap(typeof(Scene).Assembly.FullName, typeof(Scene).FullName);
        scene.Load(port, dataPath);
    }

    public static InProcessPlayer Start(int port, string dataPath)
    {
        return new InProcessPlayer(port, dataPath);
    }

    public string Output
    {
        get { return scene.Output; }
    }

    // Runs the command, then a few frames.
    public void Send(string command)
    {
        scene.Execute(command);
    }

    public string WaitFor(string text, float seconds = 30)
    {
        int found = scene.RunUntil(text, mark, seconds);
        if (found < 0)
        {
            throw new TimeoutException("\"" + text + "\" did not show. Output:\n" + Output.Substring(Math.Max(0, Output.Length - 6000)));
        }
        string since = Output.Substring(mark, found + text.Length - mark);
        mark = found + text.Length;
        return since;
    }

    public string Screen()
    {
        Send("screen");
        WaitFor("-- screen");
        return WaitFor("-- end of screen --");
    }

    public string ScreenWith(string text, float seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            string screen = Screen();
            if (screen.Contains(text) || DateTime.Now > end)
            {
                return screen;
            }
        }
    }

    public void Click(string text)
    {
        ScreenWith("\"" + text + "\"");
        Send("click " + text);
    }

    public void SetSampleMemoryLimit(float megabytes)
    {
        scene.SetSampleMemoryLimit(megabytes);
    }

    public void SetAuthKey(string key)
    {
        scene.SetAuthKey(key);
    }

    public bool IsLoggedIn()
    {
        return scene.IsLoggedIn();
    }

    public void Dispose()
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

        public void Load(int port, string dataPath)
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
            EngineLoop.RegisterScene("player", global::Start.BuildPlayer);
            EngineLoop.LoadScene("player");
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

        public void SetSampleMemoryLimit(float megabytes)
        {
            Fentetec.MAX_SAMPLE_MEMORY_USAGE = megabytes;
        }

        public void SetAuthKey(string key)
        {
            Auth.setAuthKey(key);
        }

        public bool IsLoggedIn()
        {
            return Auth.isLoggedIn();
        }

        public void Quit()
        {
            Application.Quit();
            EngineLoop.Frame();
        }
    }
}

/// <summary>
/// Stands between the player and the stand-in service and relays every request to it; with
/// Tokenless set, it answers the sign-in itself with an answer that has a key but no signed token.
/// </summary>
public sealed class SignInRelay : IDisposable
{
    public readonly int Port = Service.FreePort();
    public volatile bool Tokenless;
    readonly int servicePort;
    readonly HttpListener listener = new HttpListener();

    public SignInRelay(int servicePort)
    {
        this.servicePort = servicePort;
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            byte[] body;
            if (Tokenless && context.Request.Url.AbsolutePath.StartsWith("/account/get-key/", StringComparison.Ordinal))
            {
                body = Encoding.UTF8.GetBytes("<Response><Key>relay-key</Key></Response>");
            }
            else
            {
                body = Relay(context.Request, out status);
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    byte[] Relay(HttpListenerRequest from, out int status)
    {
        HttpWebRequest request = WebRequest.CreateHttp("http://127.0.0.1:" + servicePort + from.Url.PathAndQuery);
        request.Method = from.HttpMethod;
        if (from.HasEntityBody)
        {
            request.ContentType = from.ContentType;
            using (Stream stream = request.GetRequestStream())
            {
                from.InputStream.CopyTo(stream);
            }
        }
        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException e) when (e.Response != null)
        {
            response = (HttpWebResponse)e.Response;
        }
        using (response)
        using (MemoryStream body = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(body);
            status = (int)response.StatusCode;
            return body.ToArray();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
