/*
 * Runs the program's command line through ProgramRunner and checks exit codes, printed output and
 * logs for help, an unknown verb and the utility verb's options. Where 255 is expected, a return
 * of -1 is being seen, because a process exit status keeps only one byte.
 */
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
        // utility is accepted as a verb by the later tests, yet it stays out of the help listing.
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
        // The help text follows the error, so verbs from the listing such as headless appear in
        // the same output.
        Assert.Contains("headless", output);
    }

    [Fact]
    public void UtilityWithoutOptionEndsMinusOneAndLogs()
    {
        using var runner = new ProgramRunner();
        var (code, _) = runner.Run(null, "utility");

        Assert.Equal(255, code);
        var log = runner.ReadLog("utility");
        Assert.Contains("No valid utility option found.", log);
    }

    [Fact]
    public void UtilityWaitsForTheDesktopShell()
    {
        using var runner = new ProgramRunner();
        // With DISPLAY set, the -w -c run ends with 0 and prints the tray line with res '0'.
        var (code, output) = runner.Run(new Dictionary<string, string> { ["DISPLAY"] = ":0" }, "utility", "-w", "-c");

        Assert.Equal(0, code);
        Assert.Contains("Windows tray found res '0'.", output);
    }

    [Fact]
    public void UtilityOpensATargetWithTheDesktopHandler()
    {
        using var runner = new ProgramRunner();
        // The desktop's handler, xdg-open, is played by a script that records what it is given.
        var handlerFolder = Directory.CreateDirectory(Path.Combine(runner.ConfigFolder, "bin")).FullName;
        var record = Path.Combine(runner.ConfigFolder, "opened");
        var handler = Path.Combine(handlerFolder, "xdg-open");
        // The script writes a temporary file and then renames it, so the polling below never sees
        // a half-written record.
        File.WriteAllText(handler, $"#!/bin/sh\necho \"$@\" > {record}.tmp && mv {record}.tmp {record}\n");
        File.SetUnixFileMode(handler, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The script's folder goes first on PATH, so it is found before any other xdg-open.
        var (code, _) = runner.Run(
            new Dictionary<string, string> { ["PATH"] = handlerFolder + ":" + Environment.GetEnvironmentVariable("PATH") },
            "utility", "-o", "https://example.com/a b");

        Assert.Equal(0, code);
        // The handler may finish after the program has exited, so the record is polled for up to
        // ten seconds in 50 ms steps.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(record) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        // The target reaches the handler unchanged, including its space.
        Assert.Equal("https://example.com/a b", File.ReadAllText(record).Trim());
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
        // A host under the reserved .invalid domain can never be resolved, which gives a
        // repeatable failure code.
        Assert.Contains("Failed to create the process: WNetAddConnection2W failed with code 53", output);
    }
}
