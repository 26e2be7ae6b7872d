using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// All tests stay in this one class: xunit runs them one after another, and every run of avdm shares /usr/share/AVDM.
public class AvdmTests
{
    static readonly string AvdmExe = Path.GetFullPath(typeof(AvdmTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AvdmExe").Value!);

    // Runs `mono avdm.exe <args>` from the folder avdm.exe stands in, and returns what it prints.
    static string Avdm(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = Path.GetDirectoryName(AvdmExe)!, RedirectStandardOutput = true };
        start.ArgumentList.Add(AvdmExe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void HelpWithNoArgumentsOrHelpPrintsUsageAndCommands()
    {
        foreach (var output in new[] { Avdm(), Avdm("-HELP") })
        {
            Assert.Contains("avdm <command> [parameters]", output);
            Assert.Contains("-changedrive <devno> <letter:>", output);
            Assert.Contains("-docs", output);
        }
    }

    [Fact]
    public void FormatsPrintsTheFormatsTable()
    {
        string output = Avdm("-formats");
        Assert.Contains("Supported Virtual Image Formats", output);
        Assert.Contains("ISZ (Compressed ISO, with password)", output);
    }

    [Fact]
    public void UnknownCommandIsNamed()
    {
        Assert.Contains("Unknown command: -mountall", Avdm("-mountall"));
    }
}
