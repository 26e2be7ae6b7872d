/*
 * Runs avdm.exe under mono as a child process and checks only the text it prints to standard
 * output. Before each test, the constructor deletes /usr/share/AVDM. The test then drives avdm
 * through Avdm as the current user, or through AvdmAsNobody as uid and gid 65534. Both helpers go
 * through Run, which starts the process in avdm.exe's folder. Tests that need a virtual device
 * call -install first, since nothing carries over between tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// All tests stay in this one class: xunit runs them one after another, and every run of avdm shares /usr/share/AVDM.
// They run as root, each from a fresh AVDM folder; IsoCmd.exe is the stand-in from stubs/.
public class AvdmTests
{
    const string AvdmFolder = "/usr/share/AVDM";

    public AvdmTests()
    {
        // xunit builds a new instance for each test, so this recursive delete runs before every
        // test and wipes any state an earlier test left behind.
        if (Directory.Exists(AvdmFolder)) Directory.Delete(AvdmFolder, true);
    }

    /// <summary>
    /// The path comes from the assembly's metadata under the key "AvdmExe". Single throws when that
    /// key is missing or repeated, which fails type initialization and so every test.
    /// </summary>
    static readonly string AvdmExe = Path.GetFullPath(typeof(AvdmTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AvdmExe").Value!);

    /// <summary>
    /// The collection expression places the avdm arguments after mono and the exe path, so
    /// Avdm("-setnum", "2") runs "mono &lt;avdm.exe&gt; -setnum 2".
    /// </summary>
    static string Avdm(params string[] args) => Run(["mono", AvdmExe, .. args]);

    /// <summary>
    /// setpriv sets uid and gid to 65534 and clears supplementary groups before starting mono, so
    /// avdm sees a non-root user.
    /// </summary>
    static string AvdmAsNobody(params string[] args) =>
        Run(["setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", AvdmExe, .. args]);

    // Runs the command from the folder avdm.exe stands in, and returns what it prints.
    static string Run(string[] command)
    {
        // Only standard output is redirected, so anything avdm writes to standard error never
        // reaches the assertions.
        var start = new ProcessStartInfo(command[0]) { WorkingDirectory = Path.GetDirectoryName(AvdmExe)!, RedirectStandardOutput = true };
        // ArgumentList hands each argument over as one unit, so paths with spaces need no quoting.
        foreach (var arg in command.Skip(1)) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading to the end before waiting keeps the child from blocking on a full output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void HelpWithNoArgumentsOrHelpPrintsUsageAndCommands()
    {
        // Both a bare call and the upper-case "-HELP" must print the help.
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

    [Fact]
    public void InstallThenListShowsOneDevice()
    {
        Assert.Contains("Driver successfully installed and detected.", Avdm("-install"));
        string list = Avdm("-list");
        Assert.Contains("Active Devices  : 1", list);
        Assert.Contains("Assigned Letters: [E]", list);
    }

    [Fact]
    public void ListBeforeInstallSaysNotInstalled()
    {
        Assert.Contains("AVDM driver is not installed. Please run 'avdm -install' first.", Avdm("-list"));
    }

    [Fact]
    public void AddThenRemoveAnImage()
    {
        // GetTempFileName creates an empty file, so the image path exists even though it holds no
        // image.
        string image = Path.GetTempFileName();
        Avdm("-install");
        Assert.Contains("Operation completed successfully.", Avdm("-add", "E:", image));
        Assert.Contains("Operation completed successfully.", Avdm("-remove", "E:"));
        File.Delete(image);
    }

    [Fact]
    public void SetnumChangesTheNumberOfDevices()
    {
        Avdm("-install");
        Assert.Contains("Operation completed successfully.", Avdm("-setnum", "2"));
        string list = Avdm("-list");
        Assert.Contains("Active Devices  : 2", list);
        // After -setnum 2, the letters are expected comma-separated in order, E then F.
        Assert.Contains("Assigned Letters: [E,F]", list);
    }

    [Fact]
    public void ChangedriveMovesADeviceToANewLetter()
    {
        Avdm("-install");
        // Device number 0 is the single device that -install creates on E:.
        Assert.Contains("Operation completed successfully.", Avdm("-changedrive", "0", "G:"));
        Assert.Contains("Assigned Letters: [G]", Avdm("-list"));
    }

    [Fact]
    public void UninstallRemovesTheDriverAndTheAvdmFolder()
    {
        Avdm("-install");
        Assert.Contains("Driver successfully uninstalled.", Avdm("-uninstall"));
        // Uninstall is expected to remove the whole /usr/share/AVDM folder as well.
        Assert.False(Directory.Exists(AvdmFolder));
    }

    [Fact]
    public void AddBeforeInstallAsksForInstall()
    {
        Assert.Contains("AVDM driver is not installed. Please run 'avdm -install' first.", Avdm("-add", "E:", "/tmp/game.iso"));
    }

    [Fact]
    public void RefusalsOfTheDriverAreReportedAsFailures()
    {
        Avdm("-install");
        // After -install, E: has no image, so the missing image file and the remove from an empty
        // drive both make the driver refuse.
        Assert.Contains("Operation failed: ", Avdm("-add", "E:", "/nonexistent/game.iso"));
        Assert.Contains("Operation failed: ", Avdm("-remove", "E:"));
    }

    [Fact]
    public void AdministratorCommandsRefuseANonRootUser()
    {
        Avdm("-list");
        Assert.Contains("This command must be run as Administrator!", AvdmAsNobody("-install"));
    }

    [Fact]
    public void HelpHtmShipsBesideAvdmAndDocumentsEveryCommand()
    {
        string docs = File.ReadAllText(Path.Combine(Path.GetDirectoryName(AvdmExe)!, "help.htm"));
        // Keeps the first word of each trimmed help line that starts with '-', so "-changedrive
        // <devno> <letter:>" yields "-changedrive".
        var commands = Avdm("-help").Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith('-'))
            .Select(line => line.Split(' ')[0]).ToList();
        // The count is fixed at ten, so adding or dropping a command line in the help output fails
        // this test.
        Assert.Equal(10, commands.Count);
        // Each command must appear directly after "<code>" in help.htm, for example "<code>-docs".
        Assert.All(commands, command => Assert.Contains("<code>" + command, docs));
    }
}
