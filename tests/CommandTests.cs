/*
 * Each test runs the host with a script of 'rings' subcommands and player actions, then checks the
 * text the command and the world content print. The first word, 'devcommands', unlocks the
 * subcommands, which the second test shows are refused without it. The lair, Wishbone and altar
 * tests move the player with 'goto' to x z points and read what those places produce.
 */
using Xunit;

/// <summary>The 'rings' console command and the world content it reaches, run through the host.</summary>
public class CommandTests
{
    [Fact]
    public void RingsListsEachRingAndWhatIsCarried()
    {
        // 'rings' with no word after it prints the status list. Each ring's line says whether it
        // is carried and where the ring is found.
        var output = Script.Run("devcommands", "rings give all", "rings");
        Assert.Contains("Given: The Eternal Ring", output);
        Assert.Contains("Ring of Perception: carried; guarded in the Plains", output);
        Assert.Contains("The Eternal Ring: carried; forged at the altar in the Ashlands", output);
    }

    [Fact]
    public void WordsBeyondTheStatusNeedDevcommandsAndUnknownOnesGetTheUsage()
    {
        // 'rings where' and 'rings give all' come before devcommands and must be refused. The
        // three unknown words after it must each get help and give nothing.
        var output = Script.Run("rings where", "rings give all", "devcommands", "rings foo", "rings guardian foo", "rings give foo");
        Assert.Contains("Needs devcommands: the sites are for finding.", output);
        Assert.Contains("Needs devcommands.", output);
        Assert.Contains("rings, rings where, rings place, rings give <ring|all>", output);
        // An unknown guardian name is answered with the list of names, which begins with speed.
        Assert.Contains("Which? speed", output);
        Assert.DoesNotContain("Given:", output);
    }

    [Fact]
    public void TheHostPlacesEveryLairAndTheAltarSite()
    {
        // The two seconds let the host place its sites before 'rings where' reports each lair's
        // coordinates and whether it is built.
        var output = Script.Run("devcommands", "wait 2", "rings where", "rings place", "wait 1");
        Assert.Contains("Placed the altar (RoP_AltarSite)", output);
        Assert.DoesNotContain("not placed", output);
        Assert.Matches(@"Ring of Fury: \(-?\d+, -?\d+\), built", output);
        Assert.Contains("Sites placed.", output);
    }

    [Fact]
    public void GuardianAndAltarAreBroughtBeforeThePlayer()
    {
        var output = Script.Run("devcommands", "rings guardian time", "rings altar", "look");
        // The summoned guardian is announced by its display name and level, and the look shows it
        // as its prefab clone.
        Assert.Contains("Seeker Soldier, Guardian of Time is here, at level 5.", output);
        Assert.Contains("RoP_Guardian_Time(Clone) at", output);
        Assert.Contains("An altar stands before you.", output);
    }

    [Fact]
    public void ALairSpawnsItsGuardianWithEscortsAndTheGuardianDropsItsRing()
    {
        // This run has no devcommands. Going to this point reaches the Time lair, which must spawn
        // its guardian and exactly two escorts.
        var lair = Script.Run("wait 1", "goto 174 2420", "wait 1.5", "look");
        Assert.Contains("RoP_Guardian_Time(Clone) at", lair);
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(lair, @"RoP_Guardian_TimeEscort\(Clone\) at").Count);
        // Four Fury attacks one second apart kill the summoned Time guardian. Walking to 1 14 then
        // picks up the ring it dropped, so 'rings' reports it as carried.
        var output = Script.Run("devcommands", "rings give fury", "equip RoP_RingFury", "rings guardian time", "wait 0.5", "aim 5 0",
            "button Attack", "wait 1", "button Attack", "wait 1", "button Attack", "wait 1", "button Attack", "wait 1", "goto 1 14", "wait 0.5", "rings");
        Assert.Contains("Ring of Time: carried", output);
    }

    [Fact]
    public void TheAltarNamesMissingRingsThenForgesTheEternalRing()
    {
        // Speed alone counts as 1 of 12, so the first Use at the altar must refuse and name the
        // missing rings. After 'give all', a second Use forges the Eternal Ring.
        var output = Script.Run("devcommands", "rings give speed", "rings altar", "move 0 1", "wait 0.5", "move 0 0",
            "look", "button Use", "rings", "rings give all", "button Use", "rings");
        Assert.Contains("1 of 12 rings", output);
        Assert.Contains("The altar needs all 12 rings. Missing: Ring of Force, Ring of Time", output);
        Assert.Contains("Ring of Speed: carried", output);
        Assert.Contains("The 12 are one: you have forged the Eternal Ring", output);
        // Only the last status list is checked. Speed was given twice, so one copy is still
        // carried, while Force, given once, is no longer carried after the forging.
        var after = Script.After(output, "Rings of Power:");
        Assert.Contains("Ring of Speed: carried", after);
        Assert.Contains("Ring of Force: not carried", after);
        Assert.Contains("The Eternal Ring: carried", after);
    }

    [Fact]
    public void TheWishboneMarksOnlySitesWithinItsRadius()
    {
        // At z 500 the Wishbone, spawned at the player, must stay silent. Only after the move to z
        // 2000 are the Time and Gravity sites marked.
        var output = Script.Run("goto 174 500", "wait 3", "spawn Wishbone 174 500", "wait 3", "goto 174 2000", "wait 3");
        var near = output.Substring(output.IndexOf("> goto 174 2000"));
        Assert.DoesNotContain("Wishbone stirs", output.Substring(0, output.IndexOf("> goto 174 2000")));
        Assert.Contains("The Wishbone stirs: Ring of Time is marked on your map", near);
        Assert.Contains("The Wishbone stirs: Ring of Gravity is marked on your map", near);
    }
}
