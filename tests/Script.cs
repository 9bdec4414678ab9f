using System.Diagnostics;
using System.IO;

/// <summary>Runs the host example as a player starts it, with a script on stdin, in a fresh folder.</summary>
public static class Script
{
    public static string Run(params string[] lines)
    {
        var folder = Directory.CreateTempSubdirectory("rings").FullName;
        var host = Path.Combine(System.AppContext.BaseDirectory, "Host.dll");
        var start = new ProcessStartInfo("dotnet", "\"" + host + "\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start);
        process.StandardInput.Write(string.Join("\n", lines));
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Directory.Delete(folder, true);
        return output;
    }
}
