/*
 * Drives the player program end to end against a local soundset service, one test per flow, each
 * starting a fresh player on a temporary data folder. Each test edits the service's list or
 * manifest text before starting the player, then reads the text screens that Program returns and
 * asserts what appears or is gone. A restart that reuses the same data folder checks what the
 * player kept from its earlier run. The Soundset and UnsignedToken helpers build the list entries
 * and tokens that get edited in. Gate and Start change how a single file or the resource folder is
 * reached for that run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The player, each from the start: the soundset list (with its fallbacks and
/// dialogs), choosing and searching soundsets, and installing a free soundset.
/// </summary>
public class PlayerListTests
{
    [Fact]
    public void StartsAndListsTheServicesSoundsets()
    {
        using (Service service = new Service())
        {
            // A paid soundset marked purchased, on a blessed device, with a token that no key signed.
            service.AddSoundset(Soundset("Paid SoundSet", "paid-soundset", false, true, "Storm", "Thunder"));
            // Replaces the false flag with a true flag followed by a new Token element, so the
            // list now carries a token that fails verification.
            Harness.Edit(service.ListFile, "<DeviceIsBlessed>false</DeviceIsBlessed>",
                "<DeviceIsBlessed>true</DeviceIsBlessed>\n  <Token>" + UnsignedToken() + "</Token>");
            // This player's version (1.4.13-p0) as the latest, and a lower one as the minimum.
            Harness.Edit(service.ListFile, "<LatestVersion>1.4.0</LatestVersion>", "<LatestVersion>1.4.13</LatestVersion>");
            Harness.Edit(service.ListFile, "<MinimumVersion>1.0.0</MinimumVersion>", "<MinimumVersion>1.4.2</MinimumVersion>");
            // The folder is kept so that the second run below reads what the first run left there.
            string data = Harness.TempFolder();

            using (Program player = new Program("player", service.Port, data))
            {
                string screen = player.ScreenWith("button \"Paid SoundSet\"");
                Assert.Contains("button \"Sample SoundSet\"", screen);
                Assert.Contains("User Agreement", screen);
                Assert.DoesNotContain("A new version", screen);
                player.Send("click Accept");
                // The false form waits on the agreement text going away, and the screen it returns
                // must then offer the install.
                Assert.Contains("Install this SoundSet", player.ScreenWith("User Agreement", false));
                Assert.True(player.Quit());
            }

            // A restart: the agreement is kept; a newer LatestVersion, then the sign-in dialog.
            Harness.Edit(service.ListFile, "<LatestVersion>1.4.13</LatestVersion>", "<LatestVersion>1.5.0</LatestVersion>");
            using (Program player = new Program("player", service.Port, data))
            {
                // 1.5.0 is above 1.4.13, so the update prompt shows first, ahead of the agreement,
                // which this reused data folder already holds as accepted.
                string screen = player.ScreenWith("A new version of Fentetec is available!");
                Assert.DoesNotContain("User Agreement", screen);
                player.Click("Not now...");
                player.ScreenWith("Sign in to Fentetec");
                player.Click("Not now...");
                player.ScreenWith("Sign in to Fentetec", false);

                // Without a valid token IsPurchased is cleared: the store, not the install.
                player.Click("Paid SoundSet");
                // The store prompt, and not the purchase thanks, shows that the purchased flag
                // from the list was not honoured.
                screen = player.ScreenWith("Visit the store");
                Assert.DoesNotContain("Thanks for purchasing", screen);
            }

            // A first start with the newer version: the agreement comes once the other dialogs close.
            using (Program player = new Program("player", service.Port, Harness.TempFolder()))
            {
                // A fresh folder means the agreement was never accepted, yet it must wait until
                // both "Not now..." dialogs are closed.
                Assert.DoesNotContain("User Agreement", player.ScreenWith("A new version of Fentetec is available!"));
                player.Click("Not now...");
                player.ScreenWith("Sign in to Fentetec");
                player.Click("Not now...");
                player.Shows("User Agreement");
            }
        }
    }

    [Theory]
    [InlineData("service down, nothing cached")]
    [InlineData("service down, list cached")]
    [InlineData("service down, list resource")]
    [InlineData("below the minimum version")]
    public void ListFallsBackOrIsRefused(string kind)
    {
        // The service is not wrapped in using, because the "service down" cases dispose it partway
        // through the test.
        Service service = new Service();
        // The port is read while the service is still up, so that a player started after disposal
        // still points at the dead port.
        int port = service.Port;
        string data = Harness.TempFolder();
        string resources = null;
        // The default expectation is the normal list, and each case below may replace it with the
        // text that proves its path.
        string shows = "button \"Sample SoundSet\"";
        try
        {
            switch (kind)
            {
                case "service down, nothing cached":
                    shows = "was not able to load its SoundSet data";
                    break;
                case "service down, list cached":
                    // A run with the service up writes the list into the data folder, and the run
                    // after the service stops must then show it from there.
                    using (Program player = new Program("player", service.Port, data))
                    {
                        player.ScreenWith(shows);
                        Assert.True(player.Quit());
                    }
                    break;
                case "service down, list resource":
                    resources = Harness.TempFolder();
                    Directory.CreateDirectory(Path.Combine(resources, "Chapters"));
                    // The copied list is given a different title, so that seeing "Resource
                    // SoundSet" proves the list came from the resource folder and not from the
                    // service.
                    File.WriteAllText(Path.Combine(resources, "Chapters/chapterlist.xml"),
                        File.ReadAllText(service.ListFile).Replace("<Title>Sample SoundSet</Title>", "<Title>Resource SoundSet</Title>"));
                    shows = "button \"Resource SoundSet\"";
                    break;
                default:
                    // 1.5.0 is above the player's 1.4.13-p0, so the player must refuse to go on.
                    Harness.Edit(service.ListFile, "<MinimumVersion>1.0.0</MinimumVersion>", "<MinimumVersion>1.5.0</MinimumVersion>");
                    shows = "(1.4.13-p0) is no longer supported";
                    break;
            }
            // Down: nothing listens on the service's port.
            if (kind.StartsWith("service down"))
            {
                service.Dispose();
                // Set to null so that the finally block does not dispose the service a second
                // time.
                service = null;
            }

            using (Program player = Start(port, data, resources))
            {
                string screen = player.Shows(shows);
                // Cases expecting a soundset button must show no load error, and the error or
                // refusal cases must stay on the splash screen.
                if (shows.StartsWith("button"))
                {
                    Assert.DoesNotContain("was not able to load", screen);
                }
                else
                {
                    // Still the splash: no chapter panel.
                    Assert.DoesNotContain("textfield", screen);
                }
            }
        }
        finally
        {
            if (service != null)
            {
                service.Dispose();
            }
        }
    }

    [Fact]
    public void ChoosesAndSearchesSoundsets()
    {
        using (Service service = new Service())
        {
            service.AddSoundset(Soundset("Forest Night", "forest-night", true, false, "Crickets", "Owl"));
            // Names run from Extra 00 to Extra 79, and the "00" format zero-pads them so that
            // Extra 79 is the last name; the slugs are left unpadded.
            for (int i = 0; i < 80; i++)
            {
                service.AddSoundset(Soundset("Extra " + i.ToString("00"), "extra-" + i, true, false, "Still", "Rain"));
            }
            using (Program player = new Program("player", service.Port, Harness.TempFolder()))
            {
                // Samples are searched once a chapter is there: the sample soundset is installed.
                player.Install();

                player.Click("Forest Night");
                player.ScreenWith("Download Forest Night for free!");
                player.Click("Sample SoundSet");
                player.ScreenWith("button \"Calm\"");

                // Each rect is read as x, y, width and height, and the first textfield is taken to
                // be the search box.
                player.ClickAt(Harness.Rects(player.Screen(), "textfield")[0]);
                // Each row is the search text, a title that must stay listed, and a title that
                // must drop out.
                foreach (string[] typed in new[] {
                    new[] { "forest", "Forest Night", "Sample SoundSet" },  // a title
                    new[] { "CRICK", "Forest Night", "Sample SoundSet" },   // a mood
                    new[] { "owl", "Forest Night", "Sample SoundSet" },     // an element
                    new[] { "drip", "Sample SoundSet", "Forest Night" },    // a sample
                })
                {
                    player.Send("type " + typed[0]);
                    // Waits until the title that should drop out is gone, then checks that it is
                    // absent and that the kept title still shows.
                    string screen = player.ScreenWith("button \"" + typed[2] + "\"", false);
                    Assert.DoesNotContain("button \"" + typed[2] + "\"", screen);
                    Assert.Contains("button \"" + typed[1] + "\"", screen);
                }
                // Typing with no text brings the full list back, so both titles must show again.
                player.Send("type");
                string all = player.ScreenWith("button \"Forest Night\"");
                Assert.Contains("button \"Sample SoundSet\"", all);
                // The same word again narrows the list again.
                player.Send("type drip");
                player.Hides("button \"Forest Night\"", 3);

                // The long list, scrolled to its end, fills the view from its top.
                player.Send("type");
                // Of the scrollbars, the first whose left edge is under 200 is the one taken for
                // the list.
                int[] bar = Harness.Rects(player.Shows("button \"Extra 00\""), "scrollbar").First(r => r[0] < 200);
                // Clicks at the bar's middle, 2 pixels above its bottom; for a bar at 10,100 that
                // is 12 wide and 400 tall, the click is at 16,498.
                player.Send("click " + (bar[0] + bar[2] / 2) + " " + (bar[1] + bar[3] - 2));
                string end = player.Shows("button \"Extra 79\"");
                // Once the list is at its end, the top of the highest Extra button must lie within
                // 34 pixels of the scrollbar's top, so the view is filled from the top.
                Assert.InRange(Harness.Rects(end, "button \"Extra").Min(r => r[1]), bar[1], bar[1] + 34);
            }
        }
    }

    // The campaign button shows only to a logged-in user, and no list keeps a login without a
    // signed token: the login is set once the list is in, in the program's own domain.
    [Fact]
    public void ChoosesACampaign()
    {
        using (Service service = new Service())
        {
            service.AddSoundset(Soundset("Forest Night", "forest-night", true, false, "Crickets", "Owl"));
            using (InProcessPlayer player = new InProcessPlayer("player", service.Port, Harness.TempFolder()))
            {
                player.Accept();
                // The key is set inside the player, after the agreement and while the list is in.
                player.Run(() => Auth.setAuthKey("not-a-key"));
                player.Click("All SoundSets");
                player.Click("Samples");
                // Picking Samples must hide Forest Night while the sample soundset and the Samples
                // button itself stay on screen.
                string screen = player.Hides("button \"Forest Night\"");
                Assert.Contains("button \"Sample SoundSet\"", screen);
                Assert.Contains("button \"Samples\"", screen);
            }
        }
    }

    [Fact]
    public void InstallsAFreeSoundset()
    {
        // The gate serves the real bytes of that file, so once it is opened the download matches
        // what the manifest expects.
        using (Service service = new Service())
        using (Gate gate = new Gate(File.ReadAllBytes(service.Soundset("a/oneshot1.wav"))))
        {
            // The last file comes from a gate that holds it back until it is opened.
            Harness.Edit(service.Soundset("manifest.xml"), "<Url>$ROOTchapter/sample-soundset/fantasy/a/oneshot1.wav</Url>",
                "<Url>" + gate.Url + "</Url>");
            string data = Harness.TempFolder();

            using (Program player = new Program("player", service.Port, data))
            {
                player.Accept();
                // 124778 bytes divided by 1000 is 124.778, which the label shows as 124.8KB.
                player.Click("Install this SoundSet (124.8KB)");
                // 100734 of 124778 bytes: every file but the held one.
                player.ScreenWith("81% complete");
                player.Click("Cancel download");
                // After the cancel, the install button must return with no progress left on the
                // screen.
                Assert.DoesNotContain("% complete", player.ScreenWith("button \"Install this SoundSet (124.8KB)\""));

                // Opening the gate also releases a request still held from the cancelled try, and
                // every later request is then served at once.
                gate.Open();
                player.Click("Install this SoundSet (124.8KB)");
                string screen = player.ScreenWith("button \"Calm\"");
                Assert.Contains("button \"Lively\"", screen);
                Assert.Contains("label \"Music\"", screen);
                Assert.Contains("label \"Effects\"", screen);
                Assert.True(player.Quit());
            }
            // Exactly one chapter.xml must exist under Chapters, even after the cancel and the
            // retry.
            Assert.Single(Directory.GetFiles(Path.Combine(data, "Chapters"), "chapter.xml", SearchOption.AllDirectories));

            using (Program player = new Program("player", service.Port, data))
            {
                player.Click("Not now...");
                // On the restart the installed soundset must open directly, with no offer to
                // install it again.
                string screen = player.ScreenWith("button \"Calm\"");
                Assert.DoesNotContain("Install this SoundSet", screen);
            }
        }
    }

    [Theory]
    [InlineData("<Url>$ROOTchapter/sample-soundset/fantasy/a/music2.wav</Url>", "<Url>$ROOTchapter/sample-soundset/fantasy/a/missing.wav</Url>", "Download failed!")]
    [InlineData("<Hash>2ed9342b39fecbfde28a4d6ef91cd119</Hash>", "<Hash>00000000000000000000000000000000</Hash>", "Download failed!")]
    [InlineData("<Filesize>24044</Filesize>", "<Filesize>24045</Filesize>", "Installation failed!")]
    public void InstallFailsOnABadFile(string manifestEntry, string changedTo, string dialog)
    {
        using (Service service = new Service())
        using (Program player = new Program("player", service.Port, Harness.TempFolder()))
        {
            // The manifest is edited before the install click, and each case changes a single
            // entry: a URL to a file that is not there, the hash, or a size one byte too large.
            Harness.Edit(service.Soundset("manifest.xml"), manifestEntry, changedTo);
            player.Accept();
            player.Click("Install this SoundSet (124.8KB)");
            string screen = player.Shows(dialog);
            // The failure dialog must show and the soundset's mood buttons must not appear.
            Assert.DoesNotContain("button \"Calm\"", screen);
        }
    }

    //
    // Helpers
    //

    static string Soundset(string title, string slug, bool free, bool purchased, string mood, string element)
    {
        // Builds one ChapterOptions entry as text; the slug fills Slug, SKU and every URL, and
        // $ROOT is left in the URLs unchanged.
        return "    <ChapterOptions>\n"
            + "      <Title>" + title + "</Title>\n"
            + "      <Slug>" + slug + "</Slug>\n"
            + "      <SKU>" + slug + "</SKU>\n"
            + "      <Description>" + title + ".</Description>\n"
            + "      <IsBundled>false</IsBundled>\n"
            + "      <IsFree>" + (free ? "true" : "false") + "</IsFree>\n"
            + "      <IsPurchased>" + (purchased ? "true" : "false") + "</IsPurchased>\n"
            + "      <BackgroundImage></BackgroundImage>\n"
            + "      <InactiveBackgroundImage></InactiveBackgroundImage>\n"
            + "      <TeaserImage></TeaserImage>\n"
            + "      <TeaserVideo></TeaserVideo>\n"
            + "      <Moods><Mood>" + mood + "</Mood></Moods>\n"
            + "      <Elements><Element>" + element + "</Element></Elements>\n"
            + "      <ViewURL>$ROOTstore/" + slug + "/</ViewURL>\n"
            + "      <DownloadURL>$ROOTchapter/" + slug + "/fantasy/manifest.xml</DownloadURL>\n"
            + "      <DownloadSize>1000</DownloadSize>\n"
            + "      <ManifestURL>$ROOTchapter/" + slug + "/fantasy/manifest.xml</ManifestURL>\n"
            + "    </ChapterOptions>\n";
    }

    // A well-formed RS256 token whose signature no key made.
    static string UnsignedToken()
    {
        // Three base64url parts, header, payload and signature, are joined with dots; the last
        // part is plain text, so no key can verify it.
        return Harness.Base64Url("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "."
            + Harness.Base64Url("{\"uuid\":\"any\",\"hash\":\"any\",\"generated\":\"2020-01-01T00:00:00\",\"expires\":\"2999-01-01T00:00:00\"}") + "."
            + Harness.Base64Url("not a signature");
    }

    // The program with Resources.Load reading the given folder (null: the default).
    static Program Start(int port, string data, string resources)
    {
        // The variable is set on this process before the player is constructed, so the player is
        // created while the variable is in place.
        Environment.SetEnvironmentVariable("UNITY_RESOURCES_PATH", resources);
        try
        {
            return new Program("player", port, data);
        }
        finally
        {
            // The variable is reset even when the constructor throws, so later players in the same
            // test process do not inherit it.
            Environment.SetEnvironmentVariable("UNITY_RESOURCES_PATH", null);
        }
    }

    /// <summary>
    /// A file served over HTTP on 127.0.0.1 that holds each request until Open is called.
    /// </summary>
    sealed class Gate : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Url then reads back from the endpoint
        /// once the listener has started.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The event is created unset, so requests wait until Open or Dispose sets it; after that
        /// it stays set for all later requests.
        /// </summary>
        readonly ManualResetEvent open = new ManualResetEvent(false);
        readonly byte[] body;

        public Gate(byte[] body)
        {
            this.body = body;
            listener.Start();
            // Background threads do not keep the test process alive if a request is still waiting
            // when the tests end.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/held.wav"; }
        }

        public void Open()
        {
            open.Set();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    // This throws once Dispose stops the listener, and the catch block then ends
                    // the loop.
                    TcpClient client = listener.AcceptTcpClient();
                    // Each connection gets its own thread, so a held request does not block
                    // further connections from being accepted.
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder request = new StringBuilder();
                    // Reads one byte at a time until the blank line that ends the request headers;
                    // any request body is not read.
                    while (!request.ToString().Contains("\r\n\r\n"))
                    {
                        int b = stream.ReadByte();
                        if (b < 0)
                        {
                            // The client closed the connection before its headers were complete,
                            // so there is nothing to answer.
                            return;
                        }
                        request.Append((char)b);
                    }
                    // This is where the request is held until the gate is opened.
                    open.WaitOne();
                    // Content-Length and Connection: close tell the client where the body ends,
                    // and disposing the client then closes the connection.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: audio/wav\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
                catch (Exception)
                {
                    // the player gave up the request
                }
            }
        }

        public void Dispose()
        {
            // The event is set before stopping, so any request still waiting is released rather
            // than left blocked.
            open.Set();
            listener.Stop();
        }
    }
}
