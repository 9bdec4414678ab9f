/*
 * The tests equip rings or fire powers, then check what look reports about attached models, auras,
 * painted status icons, played effects and camera shake.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Auras, icons and effects on the stand-in objects, run through the host.</summary>
public class LookTests
{
    [Fact]
    public void AWornRingPutsItsModelAndAuraOnTheBodyUntilTakenOff()
    {
        var output = Script.Run("devcommands", "rings give speed", "equip RoP_RingSpeed", "wait 0.1", "look",
            "unequip RoP_RingSpeed", "wait 0.1", "look");
        Assert.Contains("aura Emerald", output);
        // Between the two looks is the output of the first one, taken while the ring is worn. The
        // last look, after unequipping, must list nothing worn.
        var worn = Script.Between(output, "> look");
        Assert.Contains("worn attach_LeftHandRing1(Clone) on LeftHandRing1 [visual]", worn);
        Assert.Contains("worn attach_Armature(Clone) on Armature [aura]", worn);
        Assert.DoesNotContain("worn ", Script.After(output, "> look"));
    }

    [Fact]
    public void EveryPowersStatusHasAPaintedIcon()
    {
        var output = Script.Run("devcommands", "rings give eternal", "equip RoP_EternalRing", "wait 0.1", "press P",
            "press O", "press I", "press Alpha9", "wait 0.2", "look");
        // Each icon is 64x64, or 4096 pixels. A count from 200 to 4000 means each icon is neither
        // blank nor a filled square.
        var icons = Regex.Matches(output, @"icon (RoP_\w+) 64x64, (\d+) pixels painted");
        Assert.Equal(6, icons.Count);
        foreach (Match icon in icons) Assert.InRange(int.Parse(icon.Groups[2].Value), 200, 4000);
    }

    [Fact]
    public void PowersPlayTheGamesEffectsAndShakeTheCamera()
    {
        var output = Script.Run("devcommands", "rings give force", "rings give time", "equip RoP_RingForce",
            "spawn Greydwarf 0 10", "wait 0.1", "press P", "equip RoP_RingTime", "press P", "wait 1", "look");
        // The two presses, one with each ring, must together produce exactly this list of effect
        // clones in this order, plus a camera shake.
        Assert.Contains("effects played: vfx_sledge_iron_hit(Clone), sfx_sledge_iron_hit(Clone), fx_DvergerMage_Nova_ring(Clone), vfx_Frosted(Clone)", output);
        Assert.Contains("camera shake 2", output);
    }
}
