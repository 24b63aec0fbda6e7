/*
 * Drives the player against a local test service to check settings, sign-in, app links, notices,
 * sample purging and the keep-alive prefs. Each test starts a Service and points a Program at its
 * port and a temp data folder. Where a test must call into the player's own code, it uses an
 * InProcessPlayer instead. Tests wait on screen text and output lines. State carries from one run
 * to the next only through the data folder, chiefly PlayerPrefs.txt, which WritePrefs seeds before
 * start and Prefs reads after quit. SignInRelay sits between player and service so a test can
 * change the sign-in answer mid-run.
 */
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
using Xunit;

/// <summary>
/// The player's settings, sign-in, 3rd-party app links, notifications, sample memory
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
            // The second Program below reuses this folder, so the speaker mode and interface size
            // saved here must survive the restart.
            string data = Harness.TempFolder();
            using (Program player = new Program("player", service.Port, data))
            {
                player.Install();
                // The service publishes a newer soundset than the one installed.
                Harness.Edit(service.ListFile, "2020-01-01T00:00:00", "2021-01-01T00:00:00");
                player.ClickIcon("dashboardSettingsBtn");
                string settings = player.Shows("label \"Player version:\"");
                // The version label must match the player's version constant exactly.
                Assert.Contains("label \"" + Fentetec.PLAYER_VERSION + "\"", settings);
                // Settings still holds the list it fetched at start, so the newer date edited into
                // the list shows no update until Reload fetches it again.
                Assert.DoesNotContain("update available", settings);
                player.Click("Reload");
                player.Shows("label \"1 update available\"");

                player.Click("Change");
                player.Click("Mono");
                player.Shows("toggle on \"Mono\"");
                player.Click("Close");
                // Settings shows the new mode at once.
                Assert.Contains("label \"Mono\"", player.Shows("label \"Player version:\""));

                // The first Show is the updates row's, the second the clear-data row's.
                player.ClickAt(Harness.Rects(player.Screen(), "button \"Show\"")[0]);
                Assert.Contains("label \"Sample SoundSet\\n(124.8KB)\"", player.Shows("button \"Install\""));
                player.Send("click Install");
                // The row now offers Cancel.
                player.Shows("button \"Cancel\"");
                // Reinstalling deletes the existing soundset folder first; waiting for that log
                // line makes sure the install is under way before Close.
                player.WaitFor("CompleteInstallation: deleting existing folder");
                player.Click("Close");

                player.ClickAt(Harness.Rects(player.Shows("label \"Player version:\""), "button \"Show\"")[1]);
                player.Click("Clear All");
                // Each destructive choice asks for confirmation; No wait... backs out, so of these
                // three only Clear Data goes through.
                Assert.Contains("remove all SoundSet data", player.Shows("Please confirm!"));
                player.Click("No wait...");
                player.Click("Refresh All");
                Assert.Contains("download it again", player.Shows("Please confirm!"));
                player.Click("No wait...");
                player.Click("Clear Data");
                player.Shows("Please confirm!");
                player.Click("Yes!");
                // Once the data is cleared the dashboard no longer offers the Calm mood, since its
                // soundset is gone.
                Assert.DoesNotContain("button \"Calm\"", player.Shows("There are no SoundSets to remove."));
                player.Click("Close");
                player.Click("Close");

                // Installed again, then all data cleared: the clear-data list is empty when it
                // opens again.
                player.Click("Install this SoundSet (124.8KB)");
                player.Ready();
                player.ClickIcon("dashboardSettingsBtn");
                player.ClickAt(Harness.Rects(player.Shows("label \"Player version:\""), "button \"Show\"").Last());
                player.Click("Clear All");
                player.Click("Yes!");
                player.Hides("Please confirm!");
                player.ClickIcon("dashboardSettingsBtn");
                player.ClickAt(Harness.Rects(player.Shows("label \"Player version:\""), "button \"Show\"").Last());
                player.Shows("There are no SoundSets to remove.");
                player.Click("Close");

                // Enable enters 3rd-party app integration mode and explains it; Cancel in settings
                // leaves that mode again.
                player.Click("Enable");
                player.Shows("Click the + button above a mood or oneshot");
                player.Click("Ok");
                player.ClickIcon("dashboardSettingsBtn");
                player.Click("Cancel");
                player.Shows("3rd party app integration mode cancelled");

                // The fourth rect value of the settings icon is compared: after one + it must be
                // larger than before.
                int[] before = Harness.Rects(player.Screen(), "button \"\" [dashboardSettingsBtn]")[0];
                player.Click("+");
                string larger = player.Shows("Interface size: 110%");
                Assert.True(Harness.Rects(larger, "button \"\" [dashboardSettingsBtn]")[0][3] > before[3]);

                player.Click("Login");
                player.Shows("Sign in to Fentetec");
                player.Click("Cancel");
                player.ClickIcon("dashboardSettingsBtn");
                player.Click("Close");
                player.Hides("Player version:");
            }

            // Second run on the same data: the Mono speaker mode and the 110% interface size must
            // come back from prefs.
            using (Program player = new Program("player", service.Port, data))
            {
                player.Click("Not now...");
                // Checked on Output right after the dialog, as the restore is logged while the
                // player starts.
                Assert.Contains("Restoring speakerMode to Mono", player.Output);
                player.ClickIcon("dashboardSettingsBtn");
                Assert.Contains("Interface size: 110%", player.Shows("Player version:"));
            }
        }
    }

    [Fact]
    public void SignInTokenCheckStaysInForceAndItsLinksOpen()
    {
        using (Service service = new Service())
        {
            // A soundset to buy: a logged-in device that is not blessed is offered the blessing.
            Harness.Edit(service.ListFile, "<IsFree>true</IsFree>", "<IsFree>false</IsFree>");
            string data = Harness.TempFolder();
            // Each pref line is a tab-separated type, key and value. These mark the agreement
            // accepted and store a key the service will not validate, plus a username.
            WritePrefs(data, "int\t" + AgreementAccepted + "\t1", "string\tAuthKey\tnot-a-key", "string\tUsername\tme@example.com");
            using (Program player = new Program("player", service.Port, data))
            {
                // The list comes without a valid signed token: the login is dropped.
                player.Shows("We failed to validate your activated SoundSets");
                player.Click("Ok");
                // The stored username survives the dropped login and fills the email field.
                Assert.Contains("textfield \"me@example.com\"", player.Shows("Sign in to Fentetec"));
                player.Click("Register");
                // Register and Forgot password? open pages on the port the player was given, here
                // the service's own.
                player.WaitFor("OpenURL: http://127.0.0.1:" + service.Port + "/account/register/");
                player.Click("Forgot password?");
                player.WaitFor("OpenURL: http://127.0.0.1:" + service.Port + "/admin/password-reset/");
            }

            // No list keeps a login, so the login is set once the list is in, in the program's own
            // domain.
            using (InProcessPlayer player = new InProcessPlayer("player", service.Port, data))
            {
                player.Click("Not now...");
                player.Shows("Sample SoundSet");
                // Run executes setAuthKey inside the player's domain after the list is in, so the
                // device counts as logged in but not blessed.
                player.Run(() => Auth.setAuthKey("not-a-key"));
                player.Click("Bless this device");
                player.WaitFor("OpenURL: http://127.0.0.1:" + service.Port + "/account/devices/");
                player.ClickIcon("dashboardSettingsBtn");
                player.Click("Logout");
                // Logout must clear the login as the player's own Auth reports it, not only change
                // the button.
                Assert.False(player.Run(Auth.isLoggedIn));
                player.Shows("button \"Login\"");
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
            // Only the agreement is accepted: with no stored login the player opens on the sign-in
            // screen.
            WritePrefs(data, "int\t" + AgreementAccepted + "\t1");
            using (Program player = new Program("player", relay.Port, data))
            {
                player.Click("Sign In");
                string empty = player.Shows("You need to enter your");
                Assert.Contains("email and password", empty);

                // The search field, then the email field.
                player.ClickAt(Harness.Rects(empty, "textfield")[1]);
                player.Send("type me@example.com");
                player.ClickAt(Harness.Rects(empty, "password")[0]);
                player.Send("type secret");
                // The relay passes these credentials to the service, which rejects them with the
                // mismatch message.
                player.Click("Sign In");
                player.Shows("Your username and password did not match our records. Do you need to register?");

                // From here the relay answers get-key itself with a key but no signed token, which
                // the player must reject as an invalid response.
                relay.Tokenless = true;
                player.Click("Sign In");
                player.Shows("Login failed. Response was invalid.");
            }
        }
    }

    [Fact]
    public void AppLinksAreCopiedAndPlayByRequestAndFile()
    {
        using (Service service = new Service())
        {
            string data = Harness.TempFolder();
            // A first run installs the soundset and is disposed, so the run below starts from
            // installed data.
            Harness.Installed(service, data).Dispose();
            // The link server uses the fixed port 8888; a player from an earlier test may still
            // hold it, and a failed bind would log Address already in use.
            WaitForLinkPort();
            using (Program player = new Program("player", service.Port, data))
            {
                player.Click("Not now...");
                Preloaded(() => player.Output);
                player.Shows("button \"Calm\"");
                Assert.DoesNotContain("Address already in use", player.Output);
                // The Equals key shows the copy-link buttons; Escape at the end hides them again.
                player.Send("key Equals");
                // The moods', the one-shot's and Stop's copy-link buttons.
                List<int[]> links = Harness.Rects(player.Shows("[getURIButton]"), "button \"\" [getURIButton]");
                // Two moods, one one-shot and Stop give four buttons, so index 0 is a mood link
                // and index 3 is Stop's.
                Assert.Equal(4, links.Count);
                player.ClickAt(links[0]);
                player.WaitFor("Copied to clipboard: ");
                // The copied link is the rest of that clipboard line, read up to the next newline.
                string mood = player.WaitFor("\n").Trim();
                Assert.Matches("^http://localhost:8888/moods/[^/]+/play/$", mood);
                player.ClickAt(links[3]);
                string stopAll = "http://localhost:8888/stop-all/";
                player.WaitFor("Copied to clipboard: " + stopAll);

                // A mood link toggles: the first request starts Calm, the second stops it, and
                // both are answered Ok.
                Assert.Equal("Ok", Get(mood));
                player.WaitFor("audio: play music1.wav");
                Assert.Equal("Ok", Get(mood));
                player.WaitFor("Stop Mood: Calm");
                player.WaitFor("audio: stop music1.wav");

                // Element links carry the base64url form of the soundset slug and element slug
                // joined by two colons.
                string music = "http://localhost:8888/elements/" + Harness.Base64Url("sample-soundset::music");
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
                player.Shows("label \"Stopped\"");

                // Clients gone before their answer: the next request is still answered.
                byte[] request = Encoding.ASCII.GetBytes("GET /stop-all/ HTTP/1.1\r\nHost: localhost:8888\r\n\r\n");
                // Each client sends a request and closes at once with zero linger, resetting the
                // connection before the answer; the Get after the loop shows the server still
                // answers.
                for (int i = 0; i < 3; i++)
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", 8888) { LingerState = new LingerOption(true, 0) })
                    {
                        client.GetStream().Write(request, 0, request.Length);
                    }
                }
                Assert.Equal("Ok", Get(stopAll));

                // A link written to URI/link.txt in the data folder is played, and the player then
                // deletes the file.
                File.WriteAllText(Path.Combine(data, "URI", "link.txt"), mood);
                player.WaitFor("audio: play music1.wav");
                Assert.False(File.Exists(Path.Combine(data, "URI", "link.txt")));

                player.Send("key Escape");
                player.Hides("[getURIButton]");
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
                player.Install();
                player.Shows("label \"Sample SoundSet is installed\"");
                // While running, prefs hold both KeepAlive and LastRunTime; after a clean Quit
                // only LastRunTime is left.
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

            // No setting sets the sample memory limit: it is set in the program's own domain.
            using (InProcessPlayer player = new InProcessPlayer("player", service.Port, data))
            {
                player.Click("Not now...");
                // In this process frames run only while the player is driven.
                Preloaded(() => { player.Send("wait 0.1"); return player.Output; });
                player.Shows("button \"Calm\"");
                player.Send("click Calm");
                player.WaitFor("SampleMemoryManager::sample_started: Low Tune");
                // Lowering MAX_SAMPLE_MEMORY_USAGE to 0.01 forces purging; Low Tune, playing since
                // Calm started, is the one sample the manager keeps.
                player.Run(() => Fentetec.MAX_SAMPLE_MEMORY_USAGE = 0.01f);
                player.WaitFor("not purging Low Tune because it's currently playing!");

                // Uuids are mapped to titles because the preload log names files by uuid while the
                // purge log names titles.
                Dictionary<string, string> titles = XDocument.Load(service.Soundset("chapter.xml")).Descendants("SoundSample")
                    .ToDictionary(s => s.Element("Uuid").Value, s => s.Element("Title").Value);
                // Preload lines come in load order, so the samples other than Low Tune in that
                // order must equal the purge order, oldest loaded first.
                string[] oldestFirst = Regex.Matches(player.Output, @"preload: took \d+ms to load from URL: \S+/(\w+)\.wav")
                    .Cast<Match>().Select(m => titles[m.Groups[1].Value]).Where(t => t != "Low Tune").ToArray();
                string[] purged = Regex.Matches(player.Output, @"SampleMemoryManager: purging (.+) from soundset")
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.Equal(oldestFirst, purged);
            }
        }
    }

    // Helpers

    // Waits until the samples are preloaded: the moods take clicks from then on.
    static void Preloaded(Func<string> output)
    {
        // Each poll counts started and finished loads; it is done once some load has started and
        // all started loads have finished. With 3 loading and 2 took lines it keeps waiting; with
        // 3 and 3 it returns. After 30 s it returns anyway.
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

    static void WritePrefs(string data, params string[] lines)
    {
        // Written before the player starts, so it reads these prefs at launch.
        File.WriteAllText(Path.Combine(data, "PlayerPrefs.txt"), string.Join("\n", lines) + "\n");
    }

    // The PlayerPrefs file as the program last saved it.
    static string Prefs(string data)
    {
        // The read is retried after an IOException, such as while the player is still writing the
        // file, 50 ms apart; at most eleven attempts are made before the last IOException
        // propagates.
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

    static string Get(string url)
    {
        // DownloadString throws on an error status, so a returned body also shows the request
        // succeeded.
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
                // Binding and releasing the port shows it is free; a SocketException retries every
                // 500 ms for up to 60 s and then propagates.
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
/// Stands between the player and the stand-in service and relays every request to it; with
/// Tokenless set, it answers the sign-in itself with an answer that has a key but no signed token.
/// </summary>
public sealed class SignInRelay : IDisposable
{
    /// <summary>
    /// Chosen when the relay is built; the player is pointed at this port instead of at the
    /// service.
    /// </summary>
    public readonly int Port = Service.FreePort();
    /// <summary>
    /// Set by the test thread while the Serve thread reads it on each request, hence volatile.
    /// </summary>
    public volatile bool Tokenless;
    readonly int servicePort;
    readonly HttpListener listener = new HttpListener();

    public SignInRelay(int servicePort)
    {
        this.servicePort = servicePort;
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        // A background thread, so a relay that is never disposed does not keep the test process
        // alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                // GetContext throws once Dispose closes the listener, which ends the loop and the
                // thread.
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            byte[] body;
            // Only get-key is answered here, and only while Tokenless is set; every other request
            // goes to the service.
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
        // Path and query are kept, so the service sees the same request on its own port.
        HttpWebRequest request = WebRequest.CreateHttp("http://127.0.0.1:" + servicePort + from.Url.PathAndQuery);
        request.Method = from.HttpMethod;
        // Body and content type are copied only when the request has a body.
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
            // An error status arrives as a WebException; its response is relayed with its own
            // status, so the player sees the service's rejection unchanged.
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
        // Closing the listener makes the pending GetContext in Serve throw, which stops the relay
        // thread.
        listener.Close();
    }
}
