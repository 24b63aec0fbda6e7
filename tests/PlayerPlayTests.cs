using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// Playing the installed sample soundset (moods, one element, one-shots, custom moods,
/// soundset info and teaser), and the playlist order rules the elements rest on.
/// </summary>
public class PlayerPlayTests
{
    static PlayerPlayTests()
    {
        // The in-process cases read PlayerPrefs (the one-shot volume): keep them off the user's folder.
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Harness.TempFolder());
    }

    [Fact]
    public void MoodsPlaySwitchStopAndFollowTheMainVolume()
    {
        using (Service service = new Service())
        using (Program player = Harness.Installed(service, Harness.TempFolder()))
        {
            int from = player.Output.Length;
            player.Send("click Calm");
            // Calm plays Music at 0.8 (volumes are heard squared).
            DateTime music1 = Heard(player, "audio: play music1.wav volume 0.64", ref from);
            DateTime lively = DateTime.Now;
            player.Send("click Lively");

            // Lively lowers Music to 0.5 and adds Effects after their 1 s start delay; Effects
            // wait 2-4 s after each 1 s sample; Music's 2 s samples follow each other in order.
            // (Waited for in the order they come, as each is timed when it is seen.)
            int effects = from;
            DateTime effect = Heard(player, "audio: play effect", ref effects);
            DateTime music2 = Heard(player, "audio: play music2.wav volume 0.25", ref from);
            DateTime nextEffect = Heard(player, "audio: play effect", ref effects);
            Assert.InRange((effect - lively).TotalSeconds, 0.8, 3);
            Assert.InRange((nextEffect - effect).TotalSeconds, 2.7, 7);
            Assert.InRange((music2 - music1).TotalSeconds, 1.7, 3);

            // A second click stops the mood.
            player.Send("click Lively");
            player.Hides("playing ", 8);

            player.Send("click Calm");
            player.ScreenWith("playing music");
            player.ClickAt(Harness.Rects(player.Screen(), "slider").Last(), 0.5);
            player.Shows("volume 0.16", 5);

            player.ClickAt(Harness.Rects(player.Screen(), "button \"Stop\"").Last());
            player.Shows("label \"Stopped\"");
            player.Hides("playing ", 8);
        }
    }

    [Fact]
    public void OneElementPlaysSkipsFollowsItsSliderAndStops()
    {
        using (Service service = new Service())
        using (Program player = Harness.Installed(service, Harness.TempFolder()))
        {
            int from = player.Output.Length;
            int[] play = Harness.Rects(player.Screen(), "button \"Play\"")[0];
            player.ClickAt(play);
            DateTime music1 = Heard(player, "audio: play music1.wav volume 0.64", ref from);

            // A double click skips to the next sample at once, long before music1's 2 s end.
            player.ClickAt(play);
            player.ClickAt(play);
            DateTime music2 = Heard(player, "audio: play music2.wav", ref from);
            Assert.True((music2 - music1).TotalSeconds < 1.2, "the skip took " + (music2 - music1).TotalSeconds + " s");

            // Its slider at 0.5: the next sample plays at 0.5 (heard squared).
            player.ClickAt(Harness.Rects(player.Screen(), "slider")[0], 0.5);
            Heard(player, "audio: play music1.wav volume 0.25", ref from);

            // One click stops it.
            player.ClickAt(play);
            Assert.Equal(2, Harness.Rects(player.ScreenWith("playing ", false, 8), "button \"Play\"").Count);
        }
    }

    [Fact]
    public void OneshotsPlayFromTheirButtonAndKeyAtTheOneshotVolume()
    {
        using (Service service = new Service())
        using (Program player = Harness.Installed(service, Harness.TempFolder()))
        {
            int from = player.Output.Length;
            string screen = player.Screen();
            player.ClickAt(Harness.Rects(screen, "button \"Bell\"")[0]);
            // The one-shot volume starts at 0.5 (heard squared).
            Heard(player, "audio: play oneshot1.wav volume 0.25", ref from);

            // The one-shot slider is the one below the one-shot panel.
            int[] slider = Harness.Rects(screen, "slider").Single(r => r[0] > 700 && r[1] > 600);
            player.ClickAt(slider, 0.8);
            float value = SliderValue(player.ScreenWith("slider 0.50 at " + slider[0] + "," + slider[1], false), slider);
            Assert.InRange(value, 0.75f, 0.85f);
            player.Send("key Alpha1");
            Heard(player, "audio: play oneshot1.wav volume ", ref from);
            float volume = float.Parse(player.Output.Substring(from, 4), CultureInfo.InvariantCulture);
            Assert.InRange(volume, value * value - 0.011, value * value + 0.011);
        }
    }

    [Fact]
    public void CustomMoodsAreSavedReorderedDeletedAndKeptAcrossARestart()
    {
        string data = Harness.TempFolder();
        using (Service service = new Service())
        {
            using (Program player = Harness.Installed(service, data))
            {
                player.Send("click Calm");
                player.ScreenWith("playing music");

                player.ClickIcon("addMoodButton");
                player.Click("Save");
                Assert.Contains("You need to enter a name for your new mood", player.ScreenWith("You need to enter a name"));
                player.Send("type Evening");
                player.Send("click Save");
                string screen = player.ScreenWith("button \"Evening\"");

                // An existing name asks first.
                player.ClickIcon("addMoodButton");
                player.ScreenWith("button \"Save\"");
                player.Send("type Evening");
                player.Send("click Save");
                player.Shows("Overwrite existing mood?");
                player.Send("click Overwrite");
                Assert.Single(Harness.Rects(player.ScreenWith("Overwrite existing mood?", false), "button \"Evening\""));

                // Edit mode: Evening moves up above Lively.
                player.ClickIcon("dashboardEditBtn");
                screen = player.ScreenWith("[moodUpButton]");
                player.ClickAt(RowButton(screen, "Evening", "moodUpButton"));
                Assert.Equal(new[] { "Calm", "Evening", "Lively" }, MoodsOnceThereAre(player, 3, "Evening", 1));
            }

            // The mood also names, first, an element of a soundset that is not loaded.
            Harness.Edit(Path.Combine(data, "PlayerPrefs.txt"), "<ElementParameters>", "<ElementParameters><ElementParameter><ElementSlug>rain</ElementSlug>"
                + "<Volume>1</Volume><Plays>true</Plays><ChapterSlug>other-soundset</ChapterSlug></ElementParameter>");

            // A restart on the same data folder brings the custom mood back in its place.
            using (Program player = new Program("player", service.Port, data))
            {
                player.Click("Not now...");
                player.Ready();
                Assert.Equal(new[] { "Calm", "Evening", "Lively" }, MoodsOnceThereAre(player, 3));
                // It plays its own elements.
                player.Send("click Evening");
                player.WaitFor("audio: play music1.wav");

                player.ClickIcon("dashboardEditBtn");
                player.ClickAt(RowButton(player.ScreenWith("[moodDeleteButton]"), "Evening", "moodDeleteButton"));
                Assert.Contains("Are you sure you want to delete this custom mood?", player.ScreenWith("Are you sure"));
                player.Send("click Delete");
                Assert.Equal(new[] { "Calm", "Lively" }, MoodsOnceThereAre(player, 2));
            }
        }
    }

    [Fact]
    public void InfoShowsOverviewAndCreditsAndTheTeaserOffersDemoStoreAndLogin()
    {
        using (Service service = new Service())
        {
            // A second soundset, for sale: not free, not purchased, with a store page and a demo.
            string sample = Regex.Match(File.ReadAllText(service.ListFile), @"    <ChapterOptions>.*?</ChapterOptions>\n", RegexOptions.Singleline).Value;
            string paid = sample.Replace("<Title>Sample SoundSet", "<Title>Paid SoundSet")
                .Replace("<Slug>sample-soundset", "<Slug>paid-soundset")
                .Replace("<IsFree>true", "<IsFree>false")
                .Replace("<ViewURL></ViewURL>", "<ViewURL>http://127.0.0.1/store/paid-soundset/</ViewURL>")
                .Replace("<PreviewOGG></PreviewOGG>", "<PreviewOGG>$ROOTpreview/demo.wav</PreviewOGG>");
            Directory.CreateDirectory(Path.Combine(service.Data, "preview"));
            Wav(Path.Combine(service.Data, "preview/demo.wav"), 10);
            // The store is offered on a blessed device; the login to an unblessed one not logged in.
            service.AddSoundset(paid);
            Harness.Edit(service.ListFile, "<DeviceIsBlessed>false", "<DeviceIsBlessed>true");

            using (Program player = Harness.Installed(service, Harness.TempFolder()))
            {
                player.ClickIcon("dashboardAboutBtn");
                string screen = player.ScreenWith("label \"Credits\"");
                Assert.Contains("label \"A small free soundset of plain tones: music, effects and a bell.\"", screen);
                Assert.Contains("label \"Plain tones made for the stand-in service.\"", screen);
                player.Click("Ok");
                Assert.Contains("button \"Calm\"", player.ScreenWith("label \"Credits\"", false));

                player.Click("Paid SoundSet");
                int from = player.Output.Length;
                player.Click("Listen to demo");
                Heard(player, "audio: play demo.wav volume 1.00", ref from);
                player.Click("Stop demo");
                Heard(player, "audio: stop demo.wav", ref from, 5);
                player.Shows("button \"Listen to demo\"");

                Harness.Edit(service.ListFile, "<DeviceIsBlessed>true", "<DeviceIsBlessed>false");
                player.Click("Visit the store");
                Heard(player, "OpenURL: http://127.0.0.1/store/paid-soundset/", ref from);
                // After the store the player looks for a changed list; unblessed, it asks for a login.
                player.Click("Login");
                player.Shows("button \"Sign In\"");
            }
        }
    }

    // The playlist rules: which entry an element plays next, and which one a one-shot plays per press.
    [Theory]
    [InlineData(false, PlaylistOrder.inorder, true, "in order")]
    [InlineData(false, PlaylistOrder.noPref, true, "in order")]
    [InlineData(false, PlaylistOrder.inorder, false, "in order once")]
    [InlineData(false, PlaylistOrder.shuffle, true, "shuffled")]
    [InlineData(false, PlaylistOrder.shuffle, false, "shuffled once")]
    [InlineData(false, PlaylistOrder.random, true, "random")]
    [InlineData(false, PlaylistOrder.random, false, "random")]
    [InlineData(true, PlaylistOrder.inorder, false, "in order")]
    [InlineData(true, PlaylistOrder.shuffle, false, "shuffled")]
    [InlineData(true, PlaylistOrder.noPref, false, "shuffled")]
    [InlineData(true, PlaylistOrder.random, false, "random")]
    public void PlaylistOrders(bool oneshot, PlaylistOrder order, bool repeat, string rule)
    {
        const int n = 4, count = 20;
        int?[] played = Played(oneshot, order, repeat, n, count * n);
        int?[][] passes = Enumerable.Range(0, count).Select(p => played.Skip(p * n).Take(n).ToArray()).ToArray();
        Func<int?[], bool> isPermutation = pass => pass.OrderBy(i => i).SequenceEqual(new int?[] { 0, 1, 2, 3 });

        switch (rule)
        {
            case "in order":
                Assert.All(passes, pass => Assert.Equal(new int?[] { 0, 1, 2, 3 }, pass));
                break;
            case "in order once":
                Assert.Equal(new int?[] { 0, 1, 2, 3, null }, played.Take(n + 1));
                break;
            case "shuffled":
                // Each pass plays every entry once, passes differ, and a pass never starts with
                // the entry the one before ended with.
                Assert.All(passes, pass => Assert.True(isPermutation(pass), string.Join(",", pass)));
                Assert.True(passes.Select(pass => string.Join(",", pass)).Distinct().Count() > 1, "every pass in the same order");
                for (int p = 1; p < passes.Length; p++)
                {
                    Assert.NotEqual(passes[p - 1][n - 1], passes[p][0]);
                }
                break;
            case "shuffled once":
                Assert.True(isPermutation(played.Take(n).ToArray()), string.Join(",", played));
                Assert.Null(played[n]);
                break;
            case "random":
                // Any entry at any time, never ending: some pass is no permutation.
                Assert.All(played, i => Assert.InRange(i ?? -1, 0, n - 1));
                Assert.Contains(passes, pass => !isPermutation(pass));
                break;
        }
    }

    /// <summary>
    /// The entries (by index, null for "none, the element ends") that an element of n entries
    /// plays next, or that a one-shot plays on each press, count times over.
    /// </summary>
    static int?[] Played(bool oneshot, PlaylistOrder order, bool repeat, int n, int count)
    {
        string[] names = Enumerable.Range(0, n).Select(i => "s" + i).ToArray();
        Chapter chapter = new Chapter
        {
            Title = "Rules",
            Samples = names.Select(s => new SoundSample { Uuid = s, Title = s, Duration = 1000 }).ToArray(),
        };
        AutoTriggerElement element = oneshot ? (AutoTriggerElement)new OneshotProbe() : new ElementProbe();
        element.Title = "Rules";
        element.Playlist = names.Select(s => new PlaylistEntry { SampleFile = s, Uuid = s }).ToArray();
        element.RandomisePlaylist = order;
        element.RepeatPlaylist = repeat;
        // A seeded element draws a repeatable sequence.
        element.RandomSeed = 7;
        element.Init(chapter);

        int?[] played = new int?[count];
        for (int i = 0; i < count; i++)
        {
            PlaylistEntry entry = oneshot ? ((OneshotProbe)element).Press() : ((ElementProbe)element).Next();
            played[i] = entry == null ? (int?)null : Array.IndexOf(element.Playlist, entry);
        }
        return played;
    }

    // An element whose next entry can be asked for.
    class ElementProbe : MusicElement
    {
        public PlaylistEntry Next()
        {
            return nextSample();
        }
    }

    // A one-shot that notes the entry each press would sound instead of sounding it.
    class OneshotProbe : OneshotElement
    {
        PlaylistEntry sounded;

        public PlaylistEntry Press()
        {
            sounded = null;
            Play(0f, false);
            return sounded;
        }

        protected override ActiveSound makeSound(PlaylistEntry playlistItem, bool play, Action<ActiveSound> callback = null)
        {
            sounded = playlistItem;
            return null;
        }
    }

    /// <summary>
    /// Waits until the output after from holds text, moves from past it, and returns when it came.
    /// </summary>
    static DateTime Heard(Program player, string text, ref int from, double seconds = 15)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            string output = player.Output;
            int found = output.IndexOf(text, from, StringComparison.Ordinal);
            if (found >= 0)
            {
                from = found + text.Length;
                return DateTime.Now;
            }
            if (DateTime.Now > end)
            {
                throw new TimeoutException("\"" + text + "\" was not heard. Output:\n" + output.Substring(Math.Max(from, output.Length - 4000)));
            }
            Thread.Sleep(10);
        }
    }

    // The icon button of a style on the row of a mood.
    static int[] RowButton(string screen, string mood, string style)
    {
        int y = Harness.Rects(screen, "button \"" + mood + "\"")[0][1];
        return Harness.Rects(screen, "button \"\" [" + style + "]").Single(r => r[1] == y);
    }

    // The mood buttons from top to bottom, once there are count of them (and mood is at place).
    static string[] MoodsOnceThereAre(Program player, int count, string mood = null, int place = 0)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while (true)
        {
            string screen = player.Screen();
            string[] moods = new[] { "Calm", "Evening", "Lively" }.Where(m => Harness.Rects(screen, "button \"" + m + "\"").Count > 0)
                .OrderBy(m => Harness.Rects(screen, "button \"" + m + "\"")[0][1]).ToArray();
            if ((moods.Length == count && (mood == null || moods[place] == mood)) || DateTime.Now > end)
            {
                return moods;
            }
            Thread.Sleep(200);
        }
    }

    // The value a slider shows.
    static float SliderValue(string screen, int[] rect)
    {
        string value = Regex.Match(screen, @"^slider (\S+) at " + rect[0] + "," + rect[1] + " ", RegexOptions.Multiline).Groups[1].Value;
        return float.Parse(value, CultureInfo.InvariantCulture);
    }

    // A WAV file of silence (8 kHz, 16-bit, mono).
    static void Wav(string path, int seconds)
    {
        int bytes = 8000 * 2 * seconds;
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + bytes);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(8000 * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(bytes);
            w.Write(new byte[bytes]);
        }
    }
}
