using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>Runs the host example as a player starts it, with a script on stdin, in a fresh folder.</summary>
public static class Script
{
    public static string Run(params string[] lines) => RunWithConfig(lines).Output;

    /// <summary>The host's output, and the config files the plug-in left behind.</summary>
    public static (string Output, string Config) RunWithConfig(params string[] lines)
    {
        var folder = Directory.CreateTempSubdirectory("rings").FullName;
        var host = Path.Combine(System.AppContext.BaseDirectory, "Host.dll");
        var start = new ProcessStartInfo("dotnet", "\"" + host + "\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        process.StandardInput.Write(string.Join("\n", lines));
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var config = string.Concat(Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories).Select(File.ReadAllText));
        Directory.Delete(folder, true);
        return (output, config);
    }

    /// <summary>The output from the last time the line appears.</summary>
    public static string After(string output, string line) => output.Substring(output.LastIndexOf(line));

    /// <summary>The output from the first time the line appears up to the last.</summary>
    public static string Between(string output, string line) =>
        output.Substring(output.IndexOf(line), output.LastIndexOf(line) - output.IndexOf(line));
}
