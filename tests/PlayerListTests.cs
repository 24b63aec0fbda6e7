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
            string screen = player.ScreenWith("button \"Sample SoundSet\"");
            Assert.Contains("User Agreement", screen);
            player.Send("click Accept");
            Assert.Contains("Install this SoundSet", player.ScreenWith("User Agreement", false));
        }
    }
}
