using UnityEngine;
using Xunit;

/// <summary>
/// The scene controls of the online player, the spectrum view and the Android device calls.
/// </summary>
public class SceneControlTests
{
    [Fact]
    public void SceneControlsWorkFromTheStart()
    {
        using (Service service = new Service())
        {
            string data = Harness.TempFolder();
            using (Program online = new Program("online", service.Port, data))
            {
                Assert.Contains("txtPrivacy", online.ScreenWith("text txtPrivacy"));
                online.Click("btnAcceptPrivacy");
                online.Hides("txtPrivacy");
                online.Click("btnHelp");
                online.WaitFor("OpenURL: https://soundapp.example/help/");
                online.Click("btnQuit");
                Assert.True(online.Exits());
            }
            using (Program online = new Program("online", service.Port, data))
            {
                Assert.DoesNotContain("txtPrivacy", online.ScreenWith("button btnLoadPlayer"));
                online.Click("btnLoadPlayer");
                Assert.Contains("User Agreement", online.ScreenWith("label \"User Agreement\""));
            }
            using (Program online = new Program("online", service.Port, data))
            {
                online.Click("btnLoadPlayerByIndex");
                Assert.Contains("User Agreement", online.ScreenWith("label \"User Agreement\""));
            }
        }
    }

    // Nothing outside the program shows the spectrum texture: the start's online player runs in
    // the test process.
    [Fact]
    public void AudioVisDrawsTheSoundsThatPlay()
    {
        using (Service service = new Service())
        using (InProcessPlayer online = new InProcessPlayer("online", service.Port, Harness.TempFolder()))
        {
            Assert.True(online.RunUntil(() => service.Stand.PlayerCount > 0 && online.Run(() => Vis().rawImage.texture == Vis().texture), 10));
            Assert.Equal(0, online.Run(() => Lit(Vis().texture)));
            service.Stand.Send("{\"message\":\"play_sample\",\"params\":{\"id\":\"vis\",\"name\":\"Music\",\"len\":2,\"file\":\"a/music1.wav\",\"url\":\""
                + service.Stand.BaseUrl + "chapter/sample-soundset/fantasy/a/music1.wav\"}}");
            // music1 is a low tone: the lowest band's bar (the first 4 columns) shows it.
            Assert.True(online.RunUntil(() => online.Run(() => Lit(Vis().texture, 4)) > 0, 10));
        }
    }

    // Nothing in the program calls AndroidNotifications: its calls are made in the program's
    // domain, with the start's player running and its soundset installed.
    [Fact]
    public void AndroidNotificationsReachTheDevice()
    {
        using (Service service = new Service())
        using (InProcessPlayer player = new InProcessPlayer("player", service.Port, Harness.TempFolder()))
        {
            player.Install();
            int from = player.Output.Length;
            player.Run(() =>
            {
                AndroidNotifications.ShowNotification("", false, true, false);
                AndroidNotifications.GetStatus();
                AndroidNotifications.SetStatus();
            });
            string output = player.Output.Substring(from);
            Assert.Contains("UnityPlayerActivity.DisplayNotification(Sample SoundSet, True, False, False)", output);
            Assert.Contains("AudioControlsReceiver.status", output);
            Assert.Contains("AudioControlsReceiver.resetStatus()", output);
        }
    }

    // In the program's domain: the spectrum view of the online player.
    static AudioVisCtrl Vis()
    {
        return MinionUiCtrl.Instance.transform.Find("AudioVis").GetComponent<AudioVisCtrl>();
    }

    // The pixels drawn in the texture's first columns (all of them by default).
    static int Lit(Texture2D texture, int columns = 0)
    {
        int lit = 0;
        for (int x = 0; x < (columns > 0 ? columns : texture.width); x++)
        {
            for (int y = 0; y < texture.height; y++)
            {
                if (texture.GetPixel(x, y).a > 0)
                {
                    lit++;
                }
            }
        }
        return lit;
    }
}
