/*
 * Each test drives the host through Script.Run with a console script that gives and equips a ring,
 * spawns enemies at x z offsets from the player, fires the power by key or button and waits. The
 * assertions then read the power's own report lines and the position, health and effects that each
 * 'look' prints. Abominations start at health 800, as the untouched one in the Fury test shows, so
 * one 200 hit leaves 600.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Force, Fury and Protection, run through the host near spawned enemies.</summary>
public class CombatTests
{
    [Fact]
    public void ForceThrowsEnemiesButNotBossesAndRefusesDuringCooldown()
    {
        // The second 'press P' comes 0.6 s after the first, so it must be refused with a ready-in
        // message while the cooldown runs.
        var output = Script.Run("devcommands", "rings give force", "equip RoP_RingForce", "spawn Abomination 0 5",
            "spawn gd_king -5 0", "wait 0.1", "press P", "wait 0.5", "look", "press P");
        Assert.Contains("Power of Force: 1 enemies within 15 m pushed 15 m.", output);
        var look = Script.After(output, "> look");
        // Spawned at z 5 and pushed away, the Abomination must end with a z from 10 to 19.99.
        Assert.Matches(@"Abomination\(Clone\) at \(0\.00, 0\.00, 1\d\.\d\d\)", look);
        // The boss spawned at x -5 must still sit between -1 and -4.99, so it was not thrown
        // outward.
        Assert.Matches(@"gd_king\(Clone\) at \(-[1-4]\.\d\d", look);
        Assert.Matches(@"\[message\] Power of Force ready in \d+s", look);
    }

    [Fact]
    public void FuryLightningChainsFromEnemyToEnemy()
    {
        // Three Abominations stand near the aim. The fourth, at z 40, is beyond the chain and must
        // keep its full 800.
        var output = Script.Run("devcommands", "rings give fury", "equip RoP_RingFury", "spawn Abomination 0 8",
            "spawn Abomination 3 10", "spawn Abomination -3 12", "spawn Abomination 0 40", "aim 10 0", "button Attack", "wait 1", "look");
        Assert.Contains("Power of Fury: lightning struck 3 enemies for 200 each.", output);
        Assert.Contains("lightning: 3 bolts drawn", output);
        // Exactly three lines at 600 means each struck enemy took a single 200 hit.
        Assert.Equal(3, Regex.Matches(output, @"Abomination\(Clone\) at .* health 600 ").Count);
        Assert.Matches(@"Abomination\(Clone\) at \(0\.00, 0\.00, 40\.00\) .* health 800 ", output);
    }

    [Fact]
    public void FuryDrawsOneBoltPerStrikeWhenTheFirstTargetDies()
    {
        // Both Greydwarfs die to the first bolts. Four strikes and four bolts must still be
        // reported, so a dead link does not end the chain.
        var output = Script.Run("devcommands", "rings give fury", "equip RoP_RingFury", "spawn Greydwarf 0 8",
            "spawn Greydwarf 3 10", "spawn Abomination -3 12", "spawn TrollFrost 4 15", "button Attack", "wait 1", "look");
        Assert.Contains("Power of Fury: lightning struck 4 enemies for 200 each.", output);
        Assert.Contains("lightning: 4 bolts drawn", output);
        Assert.Contains("fx_chainlightning_hit", output);
        Assert.DoesNotContain("Greydwarf(Clone) at", output);
    }

    [Fact]
    public void FuryHurlsAMeteorOnTheSecondAttack()
    {
        var output = Script.Run("devcommands", "rings give fury", "equip RoP_RingFury", "spawn Abomination 0 12",
            "button SecondaryAttack", "wait 2", "look");
        Assert.Contains("Power of Fury: meteor 'projectile_meteor' thrown for 200 fire over 4 m.", output);
        // The meteor's 200 fire leaves 800 - 200 = 600.
        Assert.Matches(@"Abomination\(Clone\) at .* health 600 ", output);
    }

    [Fact]
    public void TheEternalRingCastsLightningAndMeteorOnItsKeys()
    {
        var output = Script.Run("devcommands", "rings give eternal", "equip RoP_EternalRing", "spawn Abomination 0 20",
            "press U", "hold LeftAlt", "press U", "release LeftAlt", "wait 1");
        Assert.Contains("Power of Fury: lightning struck 1 enemies for 200 each.", output);
        Assert.Contains("Power of Fury: meteor 'projectile_meteor' thrown", output);
    }

    [Fact]
    public void TheShieldTakesDamageUntilItBreaksThenComesBack()
    {
        // Three Greydwarfs surround the player and attack until the shield breaks. The player is
        // then moved 500 m away, so the shield can return after the 61 s wait without being struck
        // again.
        var output = Script.Run("devcommands", "rings give protection", "equip RoP_RingProtection", "wait 0.1",
            "spawn Greydwarf 2 0", "spawn Greydwarf -2 0", "spawn Greydwarf 0 2",
            "wait 15", "look", "wait 2", "look", "goto 500 0", "wait 61", "look");
        // The first look, after 15 s of attacks, must still find the player at full health with
        // the shield on.
        Assert.Contains("Player(Clone) at (0.00, 0.00, 0.00) velocity (0.00, 0.00, 0.00) health 100 stamina 100 effects [RoP_Shield]", output);
        Assert.Contains("[message] Your shield has broken", output);
        // Two seconds later the shield is gone, its cooldown effect is on, and the player has lost
        // 40 health.
        Assert.Contains("health 60 stamina 100 effects [RoP_Cooldown_Shield]", output);
        // The shield reports 500 to absorb twice: once when it first rises and once when it
        // returns.
        Assert.Equal(2, Regex.Matches(output, "shield up, 500 damage to go").Count);
        Assert.Contains("effects [RoP_Shield]", Script.After(output, "> look"));
    }
}
