/*
 * The tests script the three movement powers and check the positions, velocities, health, effects
 * and enemy targets in the look output. Enemy lines carry 'target' only while that enemy has one.
 * So a line that ends right after the effects list means an enemy with no target.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Invisibility, Flight and Gravity, run through the host.</summary>
public class MovementTests
{
    [Fact]
    public void InvisibilityStopsEnemiesTargetingUntilAnAttackShowsThePlayer()
    {
        var output = Script.Run("devcommands", "rings give invisibility", "spawn StaffFireball 0 0", "wait 0.1",
            "equip RoP_RingInvisibility", "spawn Greydwarf 0 15", "wait 1", "look", "press P", "wait 2", "look",
            "equip StaffFireball", "button Attack", "wait 0.5", "look");
        // Before the power is cast, the Greydwarf has no effects and targets the player.
        Assert.Contains("effects [] target Player(Clone)", output.Substring(0, output.IndexOf("> press P")));
        var unseen = output.Substring(output.IndexOf("> wait 2"));
        Assert.Contains("Drawing Player as a heat haze.", unseen);
        // The line ends after the effects list, so while the player is unseen the Greydwarf stands
        // still with no target.
        Assert.Matches(@"Greydwarf\(Clone\) at .* velocity \(0\.00, 0\.00, 0\.00\) health 100 stamina 100 effects \[\]\r?\n", unseen);
        // Firing the staff adds Seen beside the still-active invisibility and lets the Greydwarf
        // target the player again.
        Assert.Contains("effects [RoP_InvisibleOn,RoP_Seen]", Script.After(output, "> look"));
        Assert.Contains("target Player(Clone)", Script.After(output, "> look"));
        // The Seen icon is its own eye, not the struck-through one of Invisibility.
        var icons = Regex.Matches(Script.After(output, "> look"), @"icon RoP_(InvisibleOn|Seen) 64x64, (\d+) pixels");
        Assert.Equal(2, icons.Count);
        Assert.NotEqual(icons[0].Groups[2].Value, icons[1].Groups[2].Value);
    }

    [Fact]
    public void TakingOffTheRingOfFlightHighUpDriftsThePlayerDownUnhurt()
    {
        // Aiming straight up and moving climbs for 0.9 s, and the ring is then taken off in
        // mid-air.
        var output = Script.Run("devcommands", "rings give flight", "equip RoP_RingFlight", "press P", "aim -90 0",
            "move 0 1", "wait 0.9", "unequip RoP_RingFlight", "move 0 0", "wait 2", "look", "wait 2.5", "look");
        // While gliding, the player falls at a little over 5 m/s, straight down and still at full
        // health.
        Assert.Matches(@"Player\(Clone\) at \(0\.00, \d+\.\d\d, -?0\.00\) velocity \(0\.00, -5\.\d\d, 0\.00\) health 100 .*\[RoP_Glide\]", output);
        // After landing back at the start, the glide is gone and no health was lost.
        Assert.Contains("at (0.00, 0.00, -0.00) velocity (0.00, 0.00, 0.00) health 100 stamina 100 effects []", Script.After(output, "> look"));
    }

    [Fact]
    public void FlightFliesWhereThePlayerLooksFasterWhenRunningAndDriftsDownAfter()
    {
        // Aiming 30 degrees up at 12 m/s gives 12·sin 30 = 6.00 up and 12·cos 30 = 10.39 forward.
        // Running at 30 m/s gives 15.00 and 25.98.
        var output = Script.Run("devcommands", "rings give flight", "equip RoP_RingFlight", "press P", "aim -30 0",
            "move 0 1", "wait 2", "look", "hold LeftShift", "wait 1", "release LeftShift", "look", "press P", "move 0 0", "wait 3", "look");
        Assert.Contains("Power of Flight on: 12 m/s, 30 m/s running.", output);
        Assert.Matches(@"Player\(Clone\) at \(0\.00, 1\d\.\d\d, 1\d\.\d\d\) velocity \(0\.00, 6\.00, 10\.39\) .*\[RoP_FlightOn\]", output);
        Assert.Matches(@"velocity \(0\.00, 1\d\.\d\d, 2\d\.\d\d\) .*\[RoP_FlightOn\]", output);
        Assert.Contains("[message] You drift down", output);
        // Turning the power off with P leaves the player gliding straight down.
        Assert.Matches(@"velocity \(0\.00, -\d+\.\d\d, 0\.00\) .*\[RoP_Glide\]", Script.After(output, "> look"));
    }

    [Fact]
    public void GravityLiftsEnemiesButNotBossesAndTheFallHurts()
    {
        // The Abomination at 10 m is lifted and the boss at 8 m is not. The second P drops the
        // Abomination.
        var output = Script.Run("devcommands", "rings give gravity", "equip RoP_RingGravity", "spawn Abomination 0 10",
            "spawn gd_king 8 0", "wait 0.2", "press P", "wait 2", "look", "press P", "wait 3", "look");
        var held = output.Substring(output.IndexOf("> look"));
        Assert.Matches(@"Abomination\(Clone\) at \(0\.00, 5\.\d\d, .*\[RoP_Lifted\]", held);
        Assert.Matches(@"gd_king\(Clone\) at \([\d.]+, 0\.00, 0\.00\) .* effects \[\]", held);
        Assert.Contains("Power of Gravity off.", output);
        // The fall of a little over 5 m costs 30 to 39 of its 800 health, so the last look must
        // show health in the 760s.
        Assert.Matches(@"Abomination fell 5\.\d m and took 3\d damage", output);
        Assert.Matches(@"Abomination\(Clone\) at \(0\.00, 0\.00, .* health 76\d", Script.After(output, "> look"));
    }
}
