namespace Evsatix.Tests;

public class StartTests
{
    [Fact]
    public void HelpListsTheVerbsAndEndsZero()
    {
        using var runner = new ProgramRunner();
        var (code, output) = runner.Run(null, "--help");

        Assert.Equal(0, code);
        Assert.Contains("client", output);
        Assert.Contains("configurator", output);
        Assert.DoesNotContain("utility", output);
    }

    [Fact]
    public void BadVerbPrintsTheErrorAndHelp()
    {
        using var runner = new ProgramRunner();
        var (code, output) = runner.Run(null, "bogus");

        Assert.Equal(255, code);
        Assert.Contains(Environment.NewLine + "ERROR(S):", output);
        Assert.Contains("Verb 'bogus' is not recognized.", output);
        Assert.Contains("headless", output);
    }

    [Fact]
    public void UtilityWithoutOptionEndsMinusOneAndLogs()
    {
        using var runner = new ProgramRunner();
        var (code, _) = runner.Run(null, "utility");

        Assert.Equal(255, code);
        var log = File.ReadAllText(Path.Combine(runner.ConfigFolder, "Evsatix", "Logs", "utility.log"));
        Assert.Contains("No valid utility option found.", log);
    }

    [Fact]
    public void UtilityWaitsForTheDesktopShell()
    {
        using var runner = new ProgramRunner();
        var (code, output) = runner.Run(new Dictionary<string, string> { ["DISPLAY"] = ":0" }, "utility", "-w", "-c");

        Assert.Equal(0, code);
        Assert.Contains("Windows tray found res '0'.", output);
    }

    [Fact]
    public void UtilityRdpNeedsMstsc()
    {
        using var runner = new ProgramRunner();
        var (code, output) = runner.Run(null, "utility", "-r", "rdp://full%20address=s:host.example.com");

        Assert.Equal(255, code);
        Assert.Contains("mstsc.exe is not installed", output);
    }

    [Fact]
    public void UtilitySmbReportsAShareItCannotReach()
    {
        using var runner = new ProgramRunner();
        var (code, output) = runner.Run(null, "utility", "-m", "smb://user@no-such-host.invalid/share");

        Assert.Equal(255, code);
        Assert.Contains("Failed to create the process: WNetAddConnection2W failed with code 53", output);
    }
}
