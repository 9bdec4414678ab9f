/*
 * The tests press the Storms and Light ring keys and read the weather, water, mist, time and day
 * lines that look prints.
 */
using Xunit;

/// <summary>Storms and Light, run through the host.</summary>
public class SkyTests
{
    [Fact]
    public void StormsCallsAStormThenClearsTheSkyAndMistThenGivesTheWeatherBack()
    {
        // P forces a thunderstorm, P again forces a clear sky with the mist almost gone, and
        // LeftAlt+P ends the forcing.
        var output = Script.Run("devcommands", "rings give storms", "equip RoP_RingStorms", "press P", "wait 10", "look",
            "press P", "wait 1", "look", "hold LeftAlt", "press P", "release LeftAlt", "wait 1", "look");
        Assert.Contains("weather ThunderStorm (forced)", output);
        Assert.Matches(@"lightning: [2-9] bolts drawn", output);
        // No bolt may be drawn once the sky has cleared.
        Assert.DoesNotContain("lightning:", output.Substring(output.IndexOf("[message] The sky clears")));
        Assert.Contains("[message] The sky clears", output);
        Assert.Matches(@"weather Clear \(forced\)\r?\nwater .*\r?\nmist 1 particles", output);
        Assert.Contains("[message] The weather is the game's again", output);
        // Once the weather is given back, it is Clear but no longer forced, and the mist returns
        // to 20 to 99 particles.
        Assert.Matches(@"weather Clear\r?\nwater .*\r?\nmist [2-9]\d particles", output);
    }

    [Fact]
    public void LightTurnsDayIntoNightAndNightIntoDay()
    {
        // The second P lands while night is still falling, so it is refused. The third P, after
        // night has come, calls up the day.
        var output = Script.Run("devcommands", "rings give light", "equip RoP_RingLight", "press P", "wait 1",
            "press P", "wait 12", "look", "press P", "wait 13", "look");
        Assert.Contains("[message] You call down the night", output);
        // Night arrives over 132 s of game time, from 2100 to 2232, and the look 12 s later finds
        // it reached.
        Assert.Contains("Power of Light: Player turned day into night; time 2100 s to 2232 s.", output);
        Assert.Contains("[message] Time is already turning", output);
        Assert.Matches(@"time 223\d\.\d day False", output);
        Assert.Contains("[message] You call up the day", output);
        Assert.Contains("day True", Script.After(output, "> look"));
    }
}
