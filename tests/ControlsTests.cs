/*
 * The tests script key presses, held modifiers and button presses into the host. They check what
 * answers them: the ring powers, the weapon-hiding key, the key menu and the saved config.
 * Movement is measured from the player's z in successive 'look' lines, read by Z. Plain R and
 * Shift+R act differently, which the dash and slam tests depend on.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Controls, the key menu, the Ring of Speed and the Eternal Ring's keys, run through the host.</summary>
public class ControlsTests
{
    /// <summary>
    /// Z returns the z coordinate from the look-th 'Player(Clone) at' line, counting from zero. So
    /// Z(output, 1) - Z(output, 0) is the distance walked between the first two looks.
    /// </summary>
    private static float Z(string output, int look) =>
        float.Parse(Regex.Matches(output, @"Player\(Clone\) at \(-?[\d.]+, -?[\d.]+, (-?[\d.]+)\)")[look].Groups[1].Value);

    [Fact]
    public void TheRingOfSpeedRunsFasterDashesAndRefusesADashInCooldown()
    {
        var output = Script.Run("devcommands", "rings give speed", "move 0 1", "wait 1", "look",
            "equip RoP_RingSpeed", "wait 1", "look", "hold LeftShift", "press R", "release LeftShift", "wait 0.6", "look",
            "hold LeftShift", "press R", "release LeftShift");
        // With the ring on, one second of walking forward must cover 7.5 to 8.5 m.
        Assert.InRange(Z(output, 1) - Z(output, 0), 7.5f, 8.5f);
        Assert.Contains("Dash end: distance reached, travelled 50.0 m.", output);
        // The dash's 50 m plus the walk during the 0.6 s after it puts the third look 50 to 60 m
        // further on.
        Assert.InRange(Z(output, 2) - Z(output, 1), 50f, 60f);
        // The dash costs 10 of the 100 stamina and leaves its cooldown beside the speed effect.
        // The second Shift+R is then refused with a ready-in time to one decimal.
        Assert.Contains("stamina 90 effects [RoP_Speed,RoP_Cooldown_Dash]", output);
        Assert.Matches(@"\[message\] Dash ready in \d+\.\ds", output);
    }

    [Fact]
    public void TheSlamFromTheAirHitsEnemiesRoundTheLanding()
    {
        var output = Script.Run("devcommands", "rings give speed", "equip RoP_RingSpeed", "spawn Abomination 0 3",
            "press R", "button Jump", "wait 0.3", "aim 80 0", "press R", "wait 1", "look");
        Assert.DoesNotContain("Slam impact", output.Substring(0, output.IndexOf("> button Jump")));
        Assert.Contains("hit 1 enemies within 5.0 m", output);
        // The one slam hit takes 100 from the Abomination's 800.
        Assert.Matches(@"Abomination\(Clone\) at .* health 700 ", output);
    }

    [Fact]
    public void TheSpeedRingQuickensAttacks()
    {
        // The staff is spawned at the player's spot and equipped. The first attack is made without
        // the ring and the second with it.
        var output = Script.Run("devcommands", "rings give speed", "spawn StaffFireball 0 0", "wait 0.1",
            "equip StaffFireball", "button Attack", "wait 0.3", "look", "wait 1",
            "equip RoP_RingSpeed", "button Attack", "wait 0.3", "look");
        var first = output.Substring(0, output.IndexOf("> equip RoP_RingSpeed"));
        Assert.DoesNotContain("staff_fireball_projectile", first);
        // Before the ring goes on, not even the extra second of waiting brings the fireball into
        // the output. Once the ring is worn, the projectile's name appears.
        Assert.Equal(2, Regex.Matches(output, "staff_fireball_projectile").Count);
    }

    [Fact]
    public void TheDashTakesTheHideKeyOnlyWithItsModifier()
    {
        var output = Script.Run("devcommands", "rings give speed", "rings give fury", "equip RoP_RingSpeed", "equip RoP_RingFury",
            "press R", "look", "press R", "hold LeftShift", "press R", "release LeftShift", "wait 0.6", "look");
        // Between the first and last look is the output of the look after the plain R. It must
        // show nothing on the right hand, meaning the weapon is hidden.
        var hidden = Script.Between(output, "> look");
        Assert.DoesNotContain("on RightHand", hidden);
        Assert.Contains("Dash start: Ground", output);
        // The second plain R brings the weapon back, and Shift+R dashes instead of toggling it, so
        // the last look finds it on the right hand.
        Assert.Contains("worn attach(Clone) on RightHand", Script.After(output, "> look"));
    }

    [Fact]
    public void TheKeyMenuRebindsAKeyAndSavesIt()
    {
        // Slash opens the menu. Clicking the P binding and pressing LeftAlt+K rebinds the
        // single-ring power, and Slash closes the menu before the old and new keys are tried.
        var (output, config) = Script.RunWithConfig("devcommands", "rings give force", "equip RoP_RingForce",
            "press Slash", "look", "click P", "hold LeftAlt", "press K", "release LeftAlt", "press Slash", "look",
            "press P", "hold LeftAlt", "press K", "release LeftAlt");
        Assert.Contains("gui: Eternal Ring: weather back to the game", output);
        Assert.Contains("Key for 'Single ring: its power' set to K + LeftAlt.", output);
        // RunWithConfig reads back the rebinding from the .cfg files left in the run's folder.
        Assert.Contains("RingPower = K + LeftAlt", config);
        var closed = Script.After(output, "> look");
        Assert.DoesNotContain("gui:", closed);
        // After the menu closes, P no longer casts, and LeftAlt+K casts exactly once, after it is
        // pressed.
        Assert.Single(Regex.Matches(closed, "Power of Force: 0 enemies"));
        Assert.True(closed.IndexOf("Power of Force") > closed.IndexOf("> press K"));
    }

    [Fact]
    public void AShortcutWithMoreModifiersBeatsOneOnTheSameKey()
    {
        // With the Eternal Ring, LeftAlt+P must run Gravity and not Force, while plain P runs
        // Force.
        var output = Script.Run("devcommands", "rings give eternal", "equip RoP_EternalRing",
            "hold LeftAlt", "press P", "release LeftAlt", "wait 0.1", "look", "press P", "wait 0.1", "look");
        var alt = output.Substring(0, output.LastIndexOf("> press P"));
        Assert.DoesNotContain("Power of Force", alt);
        Assert.Contains("RoP_GravityOn", alt);
        Assert.Contains("Power of Force: 0 enemies", output);
    }

    [Fact]
    public void NoPowerKeyRunsWhileTheMenuIsOpen()
    {
        // Slash leaves the menu open, so the P press that follows must cast nothing.
        var output = Script.Run("devcommands", "rings give force", "equip RoP_RingForce", "press Slash", "press P", "wait 0.1", "look");
        Assert.Contains("gui: Close", output);
        Assert.DoesNotContain("Power of Force", output);
    }

    [Fact]
    public void TheEternalRingKeepsSpeedAndProtectionOn()
    {
        // Speed and Protection need no key with the Eternal Ring: half a second after equipping,
        // both effects are on.
        var output = Script.Run("devcommands", "rings give eternal", "equip RoP_EternalRing", "wait 0.5", "look");
        Assert.Contains("effects [RoP_Speed,RoP_Shield]", output);
        Assert.Contains("Power of Protection: shield up, 500 damage to go.", output);
    }
}
