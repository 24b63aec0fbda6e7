using System;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// Job 18: the scene controls of the online player, the spectrum view and the Android device calls.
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
                online.Send("click btnAcceptPrivacy");
                Assert.DoesNotContain("txtPrivacy", online.ScreenWith("txtPrivacy", false));
                online.Send("click btnHelp");
                online.WaitFor("OpenURL: https://soundapp.example/help/");
                online.Send("click btnQuit");
                Assert.True(online.Exits());
            }
            using (Program online = new Program("online", service.Port, data))
            {
                Assert.DoesNotContain("txtPrivacy", online.ScreenWith("button btnLoadPlayer"));
                online.Send("click btnLoadPlayer");
                Assert.Contains("User Agreement", online.ScreenWith("label \"User Agreement\""));
            }
            using (Program online = new Program("online", service.Port, data))
            {
                online.ScreenWith("button btnLoadPlayerByIndex");
                online.Send("click btnLoadPlayerByIndex");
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
        {
            SceneInProcess.Run(global::Start.BuildOnlinePlayer, service, () =>
            {
                AudioVisCtrl vis = MinionUiCtrl.Instance.transform.Find("AudioVis").GetComponent<AudioVisCtrl>();
                Assert.True(EngineLoop.RunUntil(() => service.Stand.PlayerCount > 0 && vis.rawImage.texture == vis.texture, 10));
                Assert.Equal(0, Lit(vis.texture));
                service.Stand.Send("{\"message\":\"play_sample\",\"params\":{\"id\":\"vis\",\"name\":\"Music\",\"len\":2,\"file\":\"a/music1.wav\",\"url\":\""
                    + service.Stand.BaseUrl + "chapter/sample-soundset/fantasy/a/music1.wav\"}}");
                Assert.True(EngineLoop.RunUntil(() => Lit(vis.texture) > 0, 10));
            });
        }
    }

    // Nothing in the program calls AndroidNotifications: its calls are made in the test process,
    // with the start's player running and its soundset installed.
    [Fact]
    public void AndroidNotificationsReachTheDevice()
    {
        using (Service service = new Service())
        {
            SceneInProcess.Run(global::Start.BuildPlayer, service, () =>
            {
                Assert.True(EngineLoop.RunUntil(() => ChapterManager.hasLoaded && ChapterManager.GetCurrentSoundset() != null, 20));
                ChapterOptions soundset = ChapterManager.GetCurrentSoundset();
                if (soundset.canDownload())
                {
                    soundset.CommenceDownload();
                }
                Assert.True(EngineLoop.RunUntil(() => soundset.chapter != null, 20));
                string output = SceneInProcess.Output(() =>
                {
                    AndroidNotifications.ShowNotification("", false, true, false);
                    AndroidNotifications.GetStatus();
                    AndroidNotifications.SetStatus();
                });
                Assert.Contains("UnityPlayerActivity.DisplayNotification(Sample SoundSet, True, False, False)", output);
                Assert.Contains("AudioControlsReceiver.status", output);
                Assert.Contains("AudioControlsReceiver.resetStatus()", output);
            });
        }
    }

    static int Lit(Texture2D texture)
    {
        int lit = 0;
        for (int x = 0; x < texture.width; x++)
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

/// <summary>
/// A scene of the start run in the test process, for what the program shows nowhere outside it.
/// The engine stand-in keeps one data folder for the whole process (read at its first use), so
/// in-process tests share it and name their own files.
/// </summary>
public static class SceneInProcess
{
    static SceneInProcess()
    {
        if (Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") == null)
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Harness.TempFolder());
        }
        EngineLoop.RegisterScene("empty", () => { });
    }

    // Sets the data folder, if no test has yet.
    public static void Prepare()
    {
    }

    /// <summary>
    /// Builds the scene pointed at the service, runs the test, then unloads the scene.
    /// </summary>
    public static void Run(Action build, Service service, Action test)
    {
        Environment.SetEnvironmentVariable("FENTETEC_SCHEME", "http");
        Environment.SetEnvironmentVariable("FENTETEC_DOMAIN", "127.0.0.1");
        Environment.SetEnvironmentVariable("FENTETEC_PORT", ":" + service.Port);
        Environment.SetEnvironmentVariable("FENTETEC_PORT_WS", ":" + service.Port);
        build();
        try
        {
            test();
        }
        finally
        {
            EngineLoop.LoadScene("empty");
        }
    }

    /// <summary>
    /// What the engine stand-in prints while act runs.
    /// </summary>
    public static string Output(Action act)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            act();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}
