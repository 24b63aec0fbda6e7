using System.IO;
using Xunit;

/// <summary>
/// Job 1: the player starts, fetches and caches the soundset list, and falls back when the
/// service is down.
/// </summary>
public class PlayerListTests
{
    [Fact]
    public void StartsAndListsTheServicesSoundsets()
    {
        using (Service service = new Service())
        using (Program player = new Program("player", service.Port, Harness.TempFolder()))
        {
            string screen = player.ScreenWith("Not now...");
            Assert.Contains("button \"Sample SoundSet\"", screen);
            Assert.Contains("Sign in to Fentetec", screen);
            player.Send("click Not now...");
            Assert.Contains("Install this SoundSet", player.ScreenWith("Sign in to Fentetec", false));
        }
    }
}
