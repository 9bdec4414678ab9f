using Xunit;

/// <summary>The plug-in as the loader starts it: every part is built, and the log has no error.</summary>
public class StartTests
{
    [Fact]
    public void ThePluginBuildsEveryPartWithNoErrorOrWarning()
    {
        var output = Script.Run("wait 1");
        Assert.Contains("Rings of Power 1.2.0 loaded.", output);
        Assert.Contains("13 of 13 rings added.", output);
        Assert.Contains("aura Silver with a light", output);
        Assert.Contains("12 guardians added, at level 5.", output);
        Assert.Contains("13 map locations added", output);
        Assert.DoesNotContain("[Error", output);
        Assert.DoesNotContain("[Warning", output);
    }
}
