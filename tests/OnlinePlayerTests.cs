/*
 * End-to-end tests of the player's online scene. Each test starts the player as its own process,
 * pointed at a local service on a free port, and drives it three ways: JSON messages pushed
 * through that service's websocket, console commands, and clicks on the listed screen. Checks read
 * the player's output through WaitFor, its listed screen through Shows and Hides, and the messages
 * the players sent, which the service keeps in Received and which Sent and Reported filter. Item,
 * Element, Linkup and Activity write messages with single quotes, and J turns them into JSON
 * before sending. Every wait polls until its condition holds or a time limit passes, so a slow
 * step fails with a timeout naming what did not come.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// The online player against the stand-in service's websocket, driven by the
/// service's messages and the screen's controls.
/// </summary>
public class OnlinePlayerTests
{
    /// <summary>
    /// The player starts with no service to reach and must keep retrying. Once a service appears on
    /// the same port, its first two messages must be register and then request_linkup, in that
    /// order. The status screen must then name the device uuid sent with register.
    /// </summary>
    [Fact]
    public void RetriesUntilTheServiceIsUpThenRequestsLinkup()
    {
        // FreePort releases the port again after reading it, so nothing listens there until the
        // service below starts. Until then every connection attempt fails, and the screen reports
        // this as close code 1006.
        int port = Service.FreePort();
        using (Program player = new Program("online", port, Harness.TempFolder()))
        {
            // The service is down: the waits grow, and once they reach their cap the version text
            // counts down.
            player.WaitFor("EditorClient waiting 0.5 seconds to reconnect");
            // Only the first two waits, 0.5 and then 0.75 seconds, are checked; the version text
            // asserted next is the whole label, line break included.
            player.WaitFor("EditorClient waiting 0.75 seconds to reconnect");
            Assert.Contains("text txtVersion: \"Unable to connect (1006)\nRetrying in 4 seconds\"", player.Shows("Retrying in 4 seconds"));
            player.Shows("Retrying in 3 seconds");

            // Unlike Service, this serves the data folder under the test binaries itself rather
            // than a copy. It is started by hand so that the player has already been failing
            // before the service comes up.
            StandInService stand = new StandInService(Path.Combine(Harness.Bin, "data"), port);
            stand.Start();
            try
            {
                // Received lists messages in arrival order, so the indexes below hold only if
                // nothing else reaches the service before these two.
                Until(() => stand.Received.Length >= 2, "register and request_linkup");
                Assert.Contains("\"message\":\"register\"", stand.Received[0]);
                Assert.Contains("\"message\":\"request_linkup\"", stand.Received[1]);
                // The uuid is matched as word characters only; an empty match would fail the
                // NotEmpty check that follows.
                string uuid = Regex.Match(stand.Received[0], "\"device_uuid\":\"(\\w+)\"").Groups[1].Value;
                Assert.NotEmpty(uuid);

                // The status screen of EditorUI ("d" toggles it).
                player.Send("key D");
                Assert.Contains("label \"Requesting linkup (" + uuid + ")\"", player.Shows("Requesting linkup"));
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion above fails;
                // the player is disposed afterwards by its using block.
                stand.Stop();
            }
        }
    }

    [Fact]
    public void ShowsTheLinkupScreensOfTheServicesMessages()
    {
        using (Service service = new Service())
        // With the domain "127.1" (127.0.0.1), the new backend "127." + domain is 127.127.0.1, a
        // loopback address: every connection stays on this machine.
        using (Program player = Online(service, Harness.TempFolder(), "127.1"))
        {
            string root = "http://127.1:" + service.Port + "/";

            service.Stand.Send(J("{'message':'show_linkup_pin','params':{'pin_code':'4711','pin_url':'/pin/4711/','pin_url_human':'/pin/'}}"));
            Assert.Contains("text txtDeviceLinkHumanPinUrl: \"Or visit " + root + "pin/\"", player.Shows("Device Pin: 4711"));
            player.Click("btnLinkDevice");
            // The button opens pin_url, not the human form shown on screen, so the output must
            // record the root plus "pin/4711/".
            player.WaitFor("OpenURL: " + root + "pin/4711/");

            service.Stand.Send(J("{'message':'show_activate_prompt','params':{'active_device_name':'Tablet','active_device_uuid':'uuid-2'}}"));
            Assert.Contains("text txtActiveDeviceUuid: \"uuid-2\"", player.Shows("text txtActiveDeviceName: \"Tablet\""));
            player.Click("btnActivateDevice");
            Until(() => Sent(service, "request_activate_device").Length == 1, "request_activate_device");

            service.Stand.Send(J("{'message':'show_linkup_not_following','params':{'follow_url':'/online/follow/'}}"));
            Assert.Contains("button btnFollowGm", player.Shows("text txtFollowUrl: \"Or visit " + root + "online/follow/\""));
            player.Click("btnFollowGm");
            player.WaitFor("OpenURL: " + root + "online/follow/");

            service.Stand.Send(J("{'message':'show_unsupported_player_error','params':{'error_message':'This player is too old','player_upgrade_url':'/upgrade/','player_upgrade_url_human':'/upgrade'}}"));
            // The label shows the human URL without its trailing slash, while the click below must
            // open player_upgrade_url, which keeps the slash.
            Assert.Contains("text txtUpgradePlayerUrl: \"" + root + "upgrade\"", player.Shows("text txtUnsupportedPlayerErrorMessage: \"This player is too old\""));
            player.Click("btnUpgradePlayerUrl");
            player.WaitFor("OpenURL: " + root + "upgrade/");

            service.Stand.Send(Linkup(service, "pat@example.com", 0.8));
            // The account differs from gm_account_email, so the GM label shows the GM's full name.
            Assert.Contains("text txtCurrentUser: \"Pat Player\"", player.Shows("text txtGM: \"Game Master\""));

            // As game master, with the service's reverb presets and its state period of 0.1 s
            // (0.8 s by default).
            service.Stand.Send(Linkup(service, "gm@example.com", 0.1));
            // Here the account equals the GM address fixed in Linkup, so the GM label reads "Me".
            player.Shows("text txtGM: \"Me\"");
            service.Stand.Send(PlayElement(service, "element-1", "music", "'reverb_preset':'hall',", Item(service, "playlist-11", "sample-1", "music1")));
            // "hall" is the only preset in Linkup's reverb_presets, so the element's preset is
            // found and applied.
            player.WaitFor("Applying reverb preset hall to music1");
            Until(() => Sent(service, "state").Length > 0, "a state report");
            int reports = Sent(service, "state").Length;
            Thread.Sleep(2000);
            // At one report per 0.1 s, 2 s should bring about 20 reports; asking for at least 8
            // leaves room for a slow machine.
            Assert.True(Sent(service, "state").Length - reports >= 8, "state reports every 0.1 s");

            service.Stand.Send(Activity());
            Assert.Contains("text txtActivity: \"Forest started\"", player.Shows("Forest started"));

            foreach (string halt in new[] { "no-session", "no-user", "reset_and_retry_linkup" })
            {
                // On the first pass music1 is still playing from above; on later passes it comes
                // from the replay at the end of the loop.
                player.Shows("playing music1.wav");
                service.Stand.Send(J("{'message':'" + halt + "'}"));
                player.Hides("playing ");
                // The screen is read again after half a second, so playback that came back by
                // itself right after the halt would fail the check.
                Thread.Sleep(500);
                Assert.DoesNotContain("playing ", player.Screen());
                // Replays element-1 so that the next halt message again has something to stop.
                service.Stand.Send(PlayElement(service, "element-1", "music", "", Item(service, "playlist-11", "sample-1", "music1")));
            }

            // This listener takes the place of the new backend: the address the player builds next
            // must reach it on the service's port.
            TcpListener backend = new TcpListener(IPAddress.Parse("127.127.0.1"), service.Port);
            backend.Start();
            try
            {
                service.Stand.Send(J("{'message':'reconnect_to_new_backend','params':{'subdomain':'127'}}"));
                player.WaitFor("EditorClient connecting: ws://127.127.1:" + service.Port + "/ws-online-player/websocket");
                // Pending turns true once a connection is queued; 15 seconds are allowed for it to
                // arrive.
                Until(backend.Pending, "a connection to the new backend", 15);
                using (TcpClient client = backend.AcceptTcpClient())
                {
                    // Only the request line of the websocket handshake is read and checked; the
                    // connection is closed unanswered when the client is disposed.
                    Assert.Equal("GET /ws-online-player/websocket HTTP/1.1", new StreamReader(client.GetStream()).ReadLine());
                }
            }
            finally
            {
                backend.Stop();
            }
        }
    }

    /// <summary>
    /// Two starts share one data folder: the first fills the cache from the config message, and the
    /// second must load both samples from that cache. The second start then runs echo, key, login,
    /// oneshot, element, volume, mood, stop and reverb steps on one connection, so each later step
    /// depends on the state the earlier ones leave.
    /// </summary>
    [Fact]
    public void PreloadsAndPlaysWhatTheServiceCommands()
    {
        using (Service service = new Service())
        {
            string folder = Harness.TempFolder();
            // The cache lies under the data folder passed to the player, so reusing folder for the
            // second start reuses the cache.
            string cache = Path.Combine(folder, "SoundsetCreator/Cache");
            string config = J("{'message':'config','params':{'samples':[{" + Item(service, "sample-c1", "sample-c1", "music1") + "},{" + Item(service, "sample-c2", "sample-c2", "music2") + "}]}}");
            using (Program player = Online(service, folder))
            {
                service.Stand.Send(config);
                Until(() => Directory.GetFiles(cache, "*.hash").Length == 2, "two .hash files");
                // Each .hash file must hold one sample's file field. For sample-c1 with clip
                // music1, Item gives "a/music1.sample-c1.wav". Sorting makes the check independent
                // of the order in which GetFiles returns the files.
                Assert.Equal(new[] { "a/music1.sample-c1.wav", "a/music2.sample-c2.wav" }, Directory.GetFiles(cache, "*.hash").Select(File.ReadAllText).OrderBy(v => v));
            }

            // A second start with the same versions loads them from the cache.
            using (Program player = Online(service, folder))
            {
                service.Stand.Send(config);
                string preload = player.WaitFor("Finished preloading sample music2");
                // The output of this start, up to the second sample's preload, must show exactly
                // two loads from the cache folder and none over http.
                Assert.Equal(2, Regex.Matches(preload, "loading from URL: file://" + Regex.Escape(cache)).Count);
                Assert.DoesNotContain("loading from URL: http", preload);

                service.Stand.Send(J("{'message':'ping','params':{'n':7}}"));
                // Received must hold the very same text that was sent, so the echo has to match it
                // character for character.
                Until(() => service.Stand.Received.Contains(J("{'message':'ping','params':{'n':7}}")), "the ping echoed");
                service.Stand.Send(J("{'message':'get_key','params':{}}"));
                Until(() => Sent(service, "authorized").Length == 1, "the get_key answer");
                // Before any login, the get_key answer must report not authorized, with the error
                // "Not logged in".
                Assert.Contains("\"is_authorized\":false", Sent(service, "authorized")[0]);
                Assert.Contains("\"error\":\"Not logged in\"", Sent(service, "authorized")[0]);
                int written = service.Stand.Received.Length;
                player.Send("key D");
                service.Stand.Send(J("{'message':'login','params':{'username':'pat@example.com','password':'secret'}}"));
                player.Shows("label \"Logging in\"");
                Thread.Sleep(500);
                // The login shows on the status screen, but for half a second nothing more may
                // reach the service: the count of received messages stays as it was.
                Assert.Equal(written, service.Stand.Received.Length);

                service.Stand.Send(Linkup(service, "gm@example.com", 0.4));
                player.Shows("text txtGM: \"Me\"");
                service.Stand.Send(J("{'message':'play_sample','params':{" + Item(service, "sample-9", "sample-9", "effect2") + "}}"));
                // Before set_oneshot_volume is sent, the oneshot plays at 0.25; once that volume
                // is set to 1, the next oneshot must play at 1.00.
                player.WaitFor("audio: play effect2.wav volume 0.25");
                Until(() => Reported(service, "started", "sample-9"), "sample-9 started");
                service.Stand.Send(J("{'message':'set_oneshot_volume','params':{'volume':1}}"));
                service.Stand.Send(J("{'message':'play_playlist','params':{'id':'playlist-x','name':'Oneshots','playlist':[{" + Item(service, "playlist-x1", "sample-4", "oneshot1") + "}]}}"));
                player.WaitFor("audio: play oneshot1.wav volume 1.00");

                service.Stand.Send(PlayElement(service, "element-1", "music", "'playlist_order':'sequential',", Item(service, "playlist-11", "sample-1", "music1"), Item(service, "playlist-12", "sample-2", "music2")));
                player.WaitFor("audio: play music1.wav volume 1.00");
                // Item gives music clips a len of 2. Music2 starting within the 1.2 s waited for
                // below therefore shows the skip took effect, not music1's end.
                service.Stand.Send(J("{'message':'skip_to_next_sample','params':{'id':'element-1','moodelements':[]}}"));
                // Well before music1's 2 s are over.
                player.WaitFor("audio: play music2.wav volume 1.00", 1.2);
                Until(() => Reported(service, "started", "element-1"), "element-1 started");
                Until(() => Sent(service, "state").Any(s => s.Contains("\"amp\":") && s.Contains("\"wait\":")), "a state report with amplitudes and waits");

                // The element's gains, then one playlist entry's (a sound's volume is the square of
                // its gain, element volume and main volume).
                service.Stand.Send(J("{'message':'update','params':" + Element(service, "element-1", "music", "'playlist_order':'sequential',", Item(service, "playlist-11", "sample-1", "music1") + ",'min_gain':0.5,'max_gain':0.5", Item(service, "playlist-12", "sample-2", "music2") + ",'min_gain':0.5,'max_gain':0.5") + "}"));
                // Both entries now have a gain of 0.5, so whichever plays next plays at 0.5
                // squared, 0.25.
                player.WaitFor("wav volume 0.25");
                service.Stand.Send(J("{'message':'update','params':{'id':'playlist-11','min_gain':0.8,'max_gain':0.8}}"));
                // Only playlist-11's gains change, so music1 next plays at 0.8 squared, 0.64.
                player.WaitFor("audio: play music1.wav volume 0.64");
                service.Stand.Send(J("{'message':'set_element_volume','params':{'id':'element-1','volume':0.5}}"));
                // With an element volume of 0.5, the playing sound drops to (0.8 times 0.5)
                // squared, 0.16; this is read from the screen's listing of the playing sound.
                player.Shows("playing music1.wav volume 0.16");
                service.Stand.Send(J("{'message':'set_volume','params':{'volume':0.5}}"));
                // Adding a main volume of 0.5 gives (0.8 times 0.5 times 0.5) squared, 0.04.
                player.Shows("playing music1.wav volume 0.04");

                // Each mood element wraps a full Element object with a volume of 1; element-4
                // reuses sample-9, which was played above as a oneshot.
                service.Stand.Send(J("{'message':'play_mood','params':{'moodelements':[{'volume':1,'element':" + Element(service, "element-3", "sfx", "", Item(service, "playlist-31", "sample-5", "effect1")) + "},{'volume':1,'element':" + Element(service, "element-4", "sfx", "", Item(service, "playlist-41", "sample-9", "effect2")) + "}]}}"));
                player.WaitFor("audio: play effect1.wav");
                Until(() => Reported(service, "started", "element-3") && Reported(service, "started", "element-4"), "the mood's elements started");
                // The three stops use three message shapes: an id string, an id array, and a list
                // of element_id entries. Each must lead to a stopped report for its element.
                service.Stand.Send(J("{'message':'stop_element','params':{'id':'element-1'}}"));
                service.Stand.Send(J("{'message':'stop_playlist','params':{'id':['element-3']}}"));
                service.Stand.Send(J("{'message':'stop_mood','params':{'moodelements':[{'element_id':'element-4'}]}}"));
                Until(() => Reported(service, "stopped", "element-1") && Reported(service, "stopped", "element-3") && Reported(service, "stopped", "element-4"), "the elements stopped");
                player.Hides("playing ");

                // Unpositioned samples get no position and no reverb.
                service.Stand.Send(PlayElement(service, "element-5", "music", "'position_samples':false,'reverb_preset':'hall',", Item(service, "playlist-51", "sample-1", "music1")));
                // WaitFor returns only the output since the previous wait, so makeGameObject must
                // be absent from everything printed between the last screen check and this play.
                Assert.DoesNotContain("makeGameObject", player.WaitFor("audio: play music1.wav"));
                service.Stand.Send(J("{'message':'stop_element','params':{'id':'element-5'}}"));

                // An entry's own reverb preset holds for that entry only; the next takes the element's.
                service.Stand.Send(PlayElement(service, "element-6", "music", "'reverb_preset':'hall','playlist_order':'sequential',", Item(service, "playlist-61", "sample-6", "music1") + ",'reverb_preset':'none'", Item(service, "playlist-62", "sample-7", "music2")));
                // "none" is not among Linkup's presets, so music1's entry reports it missing.
                // Music2 has no preset of its own and must get the element's "hall".
                player.WaitFor("Reverb preset none not found");
                player.WaitFor("Applying reverb preset hall to music2");
                service.Stand.Send(J("{'message':'stop_element','params':{'id':'element-6'}}"));
                player.Hides("playing ");

                // A shuffled element whose playlist grows while it plays.
                service.Stand.Send(PlayElement(service, "element-7", "music", "'playlist_order':'shuffle',", Item(service, "playlist-71", "sample-1", "music1")));
                player.WaitFor("audio: play music1.wav");
                service.Stand.Send(J("{'message':'update','params':" + Element(service, "element-7", "music", "'playlist_order':'shuffle',", Item(service, "playlist-71", "sample-1", "music1"), Item(service, "playlist-72", "sample-2", "music2")) + "}"));
                // Music2 exists only after the update; the output up to its first play must hold
                // no exception.
                Assert.DoesNotContain("Exception", player.WaitFor("audio: play music2.wav"));
            }
        }
    }

    /// <summary>
    /// Covers the screen's own controls: mute, the volume slider, the current-user link, expanding
    /// and collapsing the activity log, and unlinking. A second start on the same folder then
    /// checks that the slider's volume was kept.
    /// </summary>
    [Fact]
    public void ScreenControls()
    {
        using (Service service = new Service())
        {
            string folder = Harness.TempFolder();
            using (Program player = Online(service, folder))
            {
                service.Stand.Send(Linkup(service, "pat@example.com", 0.8));
                player.Shows("button btnMute");
                service.Stand.Send(PlayElement(service, "element-1", "music", "", Item(service, "playlist-11", "sample-1", "music1")));
                player.WaitFor("audio: play music1.wav");

                player.Click("btnMute");
                // Mute toggles the listener volume between 0 and the 1 it had before.
                player.Shows("listener volume 0.00");
                player.Click("btnMute");
                player.Shows("listener volume 1.00");
                player.Send("slide VolumeSlider 0.4");
                // The slider's 0.4 must reach the listener as a volume of 0.40.
                player.Shows("listener volume 0.40");

                player.Click("btnCurrentUser");
                // The current user's button opens the service's base URL plus "online/cp/".
                player.WaitFor("OpenURL: " + service.Stand.BaseUrl + "online/cp/");

                service.Stand.Send(Activity());
                // Collapsed, only one activity row holds text, although the log has five entries.
                Assert.Single(Regex.Matches(player.Shows("Forest started"), "text txtActivity: \"[^\"]+\""));
                player.Click("btnOpenActivity");
                string expanded = player.Shows("text txtActivity: \"Rain stopped\"");
                // Expanded, all five default entries show, the last being "Rain stopped".
                Assert.Equal(5, Regex.Matches(expanded, "text txtActivity: \"[^\"]+\"").Count);
                player.Click("btnOpenActivity");
                Assert.Single(Regex.Matches(player.Hides("Rain stopped"), "text txtActivity: \"[^\"]+\""));
                // A longer log: one row an entry.
                service.Stand.Send(Activity(Enumerable.Range(0, 7).Select(i => "Entry " + i).ToArray()));
                player.Click("btnOpenActivity");
                // This pattern counts every activity row, empty or not, so exactly seven means one
                // row per entry and no rows left over from the five-entry log.
                Assert.Equal(7, Regex.Matches(player.Shows("text txtActivity: \"Entry 6\""), "text txtActivity: ").Count);
                player.Click("btnOpenActivity");
                player.Hides("Entry 6");
                // The log and the player window are resized without error.
                Assert.DoesNotContain("Exception", player.Output);

                player.Click("btnUnlinkDevice");
                // Unlinking must send unlink_device exactly once and stop playback.
                Until(() => Sent(service, "unlink_device").Length == 1, "unlink_device");
                player.Hides("playing ");
            }

            // The volume is kept.
            using (Program player = Online(service, folder))
            {
                service.Stand.Send(Linkup(service, "pat@example.com", 0.8));
                string screen = player.Shows("slider VolumeSlider");
                // The trailing line break makes the match exact, so a value such as 0.45 would not
                // pass.
                Assert.Contains("slider VolumeSlider 0.4\n", screen);
                Assert.Contains("listener volume 0.40", screen);
            }
        }
    }

    [Fact]
    public void RunTimeSettingsRepointThePlayer()
    {
        using (Service service = new Service())
        using (Service other = new Service())
        using (Program player = Online(service, Harness.TempFolder()))
        {
            // As the web player's page calls it.
            player.Send("sendmessage Fentetec SetRunTimeSettings " + J("{'server_host':'localhost','server_port':" + other.Port + ",'url_root':'http://localhost:" + other.Port + "'}"));
            // The connection to the other service's host and port shows that server_host and
            // server_port replace the address the player started with.
            player.WaitFor("EditorClient connecting: ws://localhost:" + other.Port + "/ws-online-player/websocket");
            // The new host must receive request_linkup and exactly one register.
            Until(() => Sent(other, "request_linkup").Length == 1, "request_linkup at the new host");
            Assert.Single(Sent(other, "register"));
            // The first connection is closed: only the new host's messages reach the player.
            Until(() => service.Stand.PlayerCount == 0, "the first connection closed");

            other.Stand.Send(J("{'message':'show_linkup_pin','params':{'pin_code':'4711','pin_url':'/pin/4711/','pin_url_human':'/pin/'}}"));
            // Pin paths are now resolved against url_root, the other service's address.
            Assert.Contains("text txtDeviceLinkHumanPinUrl: \"Or visit http://localhost:" + other.Port + "/pin/\"", player.Shows("Device Pin: 4711"));
        }
    }

    // The online player, started and connected: its register and request_linkup have arrived.
    static Program Online(Service service, string folder, string domain = "127.0.0.1")
    {
        // request_linkup messages from earlier players on this service stay in Received. Only a
        // count above the one taken before the start proves that this player connected.
        int linkups = Sent(service, "request_linkup").Length;
        Program player = new Program("online", service.Port, folder, domain);
        Until(() => Sent(service, "request_linkup").Length > linkups, "request_linkup");
        return player;
    }

    static void Until(Func<bool> condition, string what, double seconds = 20)
    {
        // Polls every 50 ms and throws a TimeoutException naming what after the given seconds; the
        // condition is tried at least once, even with a limit of zero.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
            {
                throw new TimeoutException(what + " did not come");
            }
            Thread.Sleep(50);
        }
    }

    // What the players sent of that message.
    static string[] Sent(Service service, string message)
    {
        // The match includes the closing quote, so "state" does not also pick up a message named,
        // say, "state_x". Messages from every player that connected to this service are searched.
        return service.Stand.Received.Where(m => m.Contains("\"message\":\"" + message + "\"")).ToArray();
    }

    static bool Reported(Service service, string message, string id)
    {
        // The id's closing quote is part of the match, so "element-1" does not also match
        // "element-10".
        return Sent(service, message).Any(m => m.Contains("\"id\":\"" + id + "\""));
    }

    // JSON written with single quotes.
    static string J(string json)
    {
        // Every single quote becomes a double quote, so text passed through it, such as activity
        // entries or clip names, cannot contain an apostrophe.
        return json.Replace('\'', '"');
    }

    // The fields of a sample (or playlist item) that plays one of the service's WAVs.
    static string Item(Service service, string id, string sampleId, string clip)
    {
        // Returns fields only, without braces, so callers can wrap them and append more. For
        // ("playlist-11", "sample-1", "music1") this gives a len of 2, a file of
        // "a/music1.sample-1.wav", and a url ending "fantasy/a/music1.wav". Clips not named music
        // get a len of 1.
        return "'id':'" + id + "','s_id':'" + sampleId + "','name':'" + clip + "','len':" + (clip.StartsWith("music") ? "2" : "1")
            + ",'file':'a/" + clip + "." + sampleId + ".wav','url':'" + service.Stand.BaseUrl + "chapter/sample-soundset/fantasy/a/" + clip + ".wav'";
    }

    static string Element(Service service, string id, string type, string fields, params string[] items)
    {
        // fields is inserted as is before min_wait, so it must be empty or end with a comma. The
        // name repeats the id and both waits are zero. The result still uses single quotes and is
        // passed through J by whatever message contains it.
        return "{'id':'" + id + "','type':'" + type + "','name':'" + id + "'," + fields + "'min_wait':0,'max_wait':0,'playlist':["
            + string.Join(",", items.Select(i => "{" + i + "}")) + "]}";
    }

    static string PlayElement(Service service, string id, string type, string fields, params string[] items)
    {
        return J("{'message':'play_element','params':" + Element(service, id, type, fields, items) + "}");
    }

    static string Linkup(Service service, string account, double updatePeriod)
    {
        // gm_account_email is fixed, so passing that same address as account makes the player its
        // own GM. The period is formatted with the invariant culture so that it keeps a decimal
        // point in any locale. "hall" is the only reverb preset offered.
        return J("{'message':'linkup_successful','params':{'account_email':'" + account + "','gm_account_email':'gm@example.com',"
            + "'gm_account_full_name':'Game Master','account_full_name':'Pat Player','mixpanel_distinct_id':'mx-1',"
            + "'rti_amp_sample_period':0.05,'rti_min_update_period':0.1,'rti_update_period':" + updatePeriod.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
            + "'gm_account_avatar_url':'" + service.Stand.BaseUrl + "avatar.png','category_title':'Fantasy',"
            + "'soundset_background_image_url':'" + service.Stand.BaseUrl + "background.png',"
            + "'reverb_presets':[{'name':'hall','room':-1000,'decay_time':0.1}]}}");
    }

    // An activity log of the given entries (five by default).
    static string Activity(params string[] entries)
    {
        if (entries.Length == 0)
        {
            // The last default entry, "Rain stopped", is the one ScreenControls waits for when the
            // log is expanded.
            entries = new[] { "Forest started", "Rain started", "Thunder played", "Wind started", "Rain stopped" };
        }
        // Every entry gets the level info and the same timestamp.
        return J("{'message':'activity','params':{'log':[" + string.Join(",", entries.Select(e => "{'level':'info','description':'" + e + "','timestamp':'2026-01-01T10:00:00'}")) + "]}}");
    }
}
