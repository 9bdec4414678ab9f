/*
 * The tests cast Time, Stillness and Perception near walking enemies. They compare each enemy's
 * velocity and animation speed in look with the 4.00 m/s at which an unaffected enemy walks.
 */
using Xunit;

/// <summary>Time, Stillness and Perception, run through the host.</summary>
public class TimeTests
{
    [Fact]
    public void TimeSlowsEnemiesAndTheirAnimationUntilPressedAgain()
    {
        var output = Script.Run("devcommands", "rings give time", "equip RoP_RingTime", "spawn Abomination 0 15",
            "press P", "wait 1", "look", "press P", "wait 2", "look");
        // Slowed, the Abomination walks at 1.20 of its 4.00 m/s, a factor of 0.3, and its
        // animation runs at the same 0.3.
        Assert.Contains("velocity (0.00, 0.00, -1.20) health 800 stamina 100 effects [RoP_Slowed] animation 0.3", output);
        Assert.Contains("Power of Time off.", output);
        // Released, it walks at the full 4.00 m/s with no effects and targets the player again.
        Assert.Contains("velocity (0.00, 0.00, -4.00) health 800 stamina 100 effects [] target", Script.After(output, "> look"));
    }

    [Fact]
    public void TakingOffTheRingOfTimeReleasesTheEnemies()
    {
        var output = Script.Run("devcommands", "rings give time", "rings give force", "equip RoP_RingTime",
            "spawn Abomination 0 15", "press P", "wait 1", "equip RoP_RingForce", "wait 2", "look");
        Assert.Contains("Power of Time off.", output);
        Assert.DoesNotContain("RoP_Slowed", Script.After(output, "> look"));
        Assert.DoesNotContain("animation", Script.After(output, "> look"));
    }

    [Fact]
    public void StillnessHoldsEnemiesInsideTheBubbleOnlyAndLetsThemGo()
    {
        // Greydwarfs stand at 10 and 35 m and Eikthyr at 10 m to the side. Only the near Greydwarf
        // may be held.
        var output = Script.Run("devcommands", "rings give stillness", "equip RoP_RingStillness", "spawn Greydwarf 0 10",
            "spawn Greydwarf 0 35", "spawn Eikthyr 10 0", "press P", "wait 1", "look", "press P", "wait 0.5", "look");
        var still = output.Substring(output.IndexOf("> look"));
        // Water waves must stay near zero seconds while Stillness is on.
        Assert.Matches(@"water waves at 0\.[01]\d s", still);
        Assert.Matches(@"Greydwarf\(Clone\) at \(0\.00, 0\.00, 9\.\d\d\) velocity \(0\.00, 0\.00, 0\.00\) .* animation 0 target", still);
        // The Greydwarf outside the bubble walks on at 4 m/s, so it has come in from 35 to
        // 30–34.99.
        Assert.Matches(@"Greydwarf\(Clone\) at \(0\.00, 0\.00, 3[0-4]\.\d\d\) velocity \(0\.00, 0\.00, -4\.00\)", still);
        // Eikthyr is not held: it walks toward the player at 4 m/s and keeps its target.
        Assert.Matches(@"Eikthyr\(Clone\) at \([5-8]\.\d\d, 0\.00, 0\.00\) velocity \(-4\.00.*\] target", still);
        Assert.Contains("Power of Stillness off.", output);
        // Released, the near Greydwarf walks again at full speed with no animation scale.
        Assert.Matches(@"Greydwarf\(Clone\) at \(0\.00, 0\.00, [7-9]\.\d\d\) velocity \(0\.00, 0\.00, -4\.00\)", Script.After(output, "> look"));
        Assert.DoesNotContain("animation", Script.After(output, "> look"));
    }

    [Fact]
    public void PerceptionSlowsEnemiesAndThePlayersShotsInsideTheBubble()
    {
        var output = Script.Run("devcommands", "rings give perception", "spawn StaffFireball 0 0", "wait 0.1",
            "equip StaffFireball", "equip RoP_RingPerception", "spawn Greydwarf 0 15", "press P", "button Attack", "wait 1", "look");
        // Time at 10% turns the 4.00 m/s walk into 0.40 and the animation to 0.1. The fireball,
        // also inside the bubble, moves forward at 2.00 m/s.
        Assert.Contains("Power of Perception on: time at 10% within 30 m of you", output);
        Assert.Matches(@"Greydwarf\(Clone\) at .* velocity \(0\.00, 0\.00, -0\.40\) .* animation 0\.1 target", output);
        Assert.Matches(@"staff_fireball_projectile\(Clone\) at .* velocity \(0\.00, -?0\.\d\d, 2\.00\)", output);
    }
}
