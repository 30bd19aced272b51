/*
 * These tests run a launcher script end to end. The constructor walks up from the test binaries to
 * the folder holding stubs/kit and runs that script with sh to lay out a kit in a fresh temporary
 * folder; Dispose deletes that folder. Each test makes a two-track disc with MakeDisc, may write
 * fixups.json, and runs the launcher through Start, then checks the exit code and combined output.
 * Launches within one test share the kit, so later launches see earlier builds, setup.log and the
 * version stamp.
 */
using System.Diagnostics;
using System.Text.Json;

/// <summary>Each test lays out a kit with stubs/kit in a temporary folder and starts its launcher as a player
/// does, with standard input closed. The tests are one class, so no two builds of the launcher run at once.</summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The figures match MakeDisc: track files of 1000 and 234 bytes, 1234 in all.
    /// </summary>
    private const string GameLine = "Game stand-in started: 2 tracks, 1234 bytes read from the disc.";
    private readonly string kit = Directory.CreateTempSubdirectory("jetmoto2-kit-").FullName;

    public LauncherTests()
    {
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "kit"))) repo = Path.GetDirectoryName(repo)!;
        // The kit script must exit 0, so a failing script fails every test during construction.
        Assert.Equal(0, Start("sh", [Path.Combine(repo, "stubs", "kit"), kit], null).Exit);
    }

    public void Dispose() => Directory.Delete(kit, true);

    /// <summary>
    /// A null path keeps the inherited PATH, while an empty string clears it so no tool on PATH can
    /// be found.
    /// </summary>
    private static (int Exit, string Output) Start(string exe, string[] arguments, string? path)
    {
        ProcessStartInfo start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        if (path is not null) start.Environment["PATH"] = path;
        using Process process = Process.Start(start)!;
        // Closing input at once matches a player's launch: anything reading standard input gets
        // end of file rather than waiting.
        process.StandardInput.Close();
        // Standard error drains on a task while standard output is read here, so a full buffer on
        // one pipe cannot stall the other.
        Task<string> error = process.StandardError.ReadToEndAsync();
        // Reading to the end also waits for the game, which the launcher starts and leaves writing here.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Error text is appended after all output, so tests check only that text appears, never
        // its order across streams.
        return (process.ExitCode, output + error.Result);
    }

    private (int Exit, string Output) Launch(params string[] arguments) =>
        Start(Path.Combine(kit, "JetMoto2"), arguments, null);

    private string Track(int number) =>
        Path.Combine(kit, "disc", $"Jet Moto 2 - Championship Edition (USA) (Track {number:00}).bin");

    private string Read(string name) => File.ReadAllText(Path.Combine(kit, name));

    /// <summary>A two-track disc of 1234 bytes in all, under the Redump names the launcher asks for.</summary>
    private void MakeDisc()
    {
        Directory.CreateDirectory(Path.Combine(kit, "disc"));
        File.WriteAllBytes(Track(1), new byte[1000]);
        File.WriteAllBytes(Track(2), new byte[234]);
        // The cue refers to each bin by file name only: track 1 as MODE2/2352 data, track 2 as
        // audio.
        File.WriteAllText(Path.Combine(kit, "disc", "Jet Moto 2 - Championship Edition (USA).cue"),
            $"FILE \"{Path.GetFileName(Track(1))}\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n" +
            $"FILE \"{Path.GetFileName(Track(2))}\" BINARY\n  TRACK 02 AUDIO\n    INDEX 01 00:00:00\n");
    }

    /// <summary>
    /// Every fixup targets Game.cs and is serialized as an object with the lowercase keys file,
    /// after, find and replace.
    /// </summary>
    private void WriteFixups(params (string After, string Find, string Replace)[] fixups) =>
        File.WriteAllText(Path.Combine(kit, "config", "fixups.json"), JsonSerializer.Serialize(
            fixups.Select(f => new { file = "Game.cs", after = f.After, find = f.Find, replace = f.Replace })));

    [Fact]
    public void PrerequisitesThatAreMissingStopSetupWithInstructions()
    {
        (int exit, string output) = Launch();
        Assert.Equal(1, exit);
        Assert.Contains("Disc image not found", output);
        Assert.Contains("Setup did not finish", output);

        MakeDisc();
        // With PATH empty, the launcher reports the SDK as missing even though the disc is now
        // present.
        Assert.Contains("The .NET 10 SDK is required", Start(Path.Combine(kit, "JetMoto2"), [], "").Output);

        Directory.Delete(Path.Combine(kit, "RecompOne"), true);
        Assert.Contains("git submodule update --init", Launch().Output);
    }

    [Fact]
    public void FirstRunBuildsTheGameAndStartsIt()
    {
        MakeDisc();
        (int exit, string output) = Launch();
        Assert.Equal(0, exit);
        Assert.Contains("== 1/3  Building the recompiler", output);
        Assert.Contains("== 2/3  Recompiling the game from the disc", output);
        Assert.Contains("== 3/3  Building the game", output);
        Assert.Contains("   [RecompOne] track 02", output);
        // Tool lines with no error and no progress prefix go only to the log.
        Assert.DoesNotContain("Reading ", output);
        Assert.Contains("Reading ", Read("setup.log"));
        Assert.Equal(Read("version.txt").Trim(), Read("build/.kit-version"));
        Assert.Contains(GameLine, output);

        (exit, output) = Launch();
        Assert.Equal(0, exit);
        Assert.DoesNotContain("==", output);
        Assert.Contains(GameLine, output);
    }

    [Fact]
    public void NewKitVersionRebuildsAndFallsBackToThePreviousBuild()
    {
        MakeDisc();
        Launch();
        File.WriteAllText(Path.Combine(kit, "version.txt"), "2.0\n");
        string output = Launch().Output;
        Assert.Contains("Updated to 2.0", output);
        Assert.Contains("== 3/3", output);
        Assert.Equal("2.0", Read("build/.kit-version"));

        File.WriteAllText(Path.Combine(kit, "version.txt"), "3.0\n");
        // Without track 2 the recompile fails, so the 3.0 setup fails and the launcher still exits
        // 0 on the 2.0 build.
        File.Delete(Track(2));
        (int exit, output) = Launch();
        Assert.Equal(0, exit);
        // The recompiler's standard error reaches the window.
        Assert.Contains("track file not found", output);
        Assert.Contains("the previous build will start instead", output);
        Assert.Contains(GameLine, output);
        Assert.Equal("2.0", Read("build/.kit-version"));
    }

    [Fact]
    public void RebuildFlagForcesSetupAndFailsWithoutFallback()
    {
        MakeDisc();
        Launch();
        (int exit, string output) = Launch("--REBUILD");
        Assert.Equal(0, exit);
        Assert.Contains("== 1/3", output);
        Assert.Contains(GameLine, output);

        File.Delete(Track(2));
        (exit, output) = Launch("--rebuild");
        // Even though a build exists, a forced rebuild that fails exits 1.
        Assert.Equal(1, exit);
        Assert.Contains("Setup did not finish", output);
    }

    [Fact]
    public void FixupsApplyNearTheirAnchorAndPassOverWhatIsApplied()
    {
        MakeDisc();
        // The second fixup's anchor text is not in Game.cs, yet the launch still exits 0.
        WriteFixups(("// Track 02", "started", "started with a fixup"),
                    ("not in the file", "anything", "System.Console"));
        (int exit, string output) = Launch();
        Assert.Equal(0, exit);
        Assert.Contains("Game stand-in started with a fixup: 2 tracks", output);

        // The generated header runs past 200 characters before the game's line.
        WriteFixups(("// Generated", "WriteLine", "Out.WriteLine"));
        (exit, output) = Launch("--rebuild");
        // Because --rebuild allows no fallback, the fixup that is not found ends the launch with
        // exit 1.
        Assert.Equal(1, exit);
        Assert.Contains("fixup not found in Game.cs", output);
    }

    [Fact]
    public void FailingGameBuildShowsItsErrorsAndLogsItsOutput()
    {
        MakeDisc();
        WriteFixups(("// Track 02", "started", "started\" + missingName + \""));
        (int exit, string output) = Launch();
        Assert.Equal(1, exit);
        Assert.Contains("error CS0103", output);
        Assert.Contains("failed with exit code 1; details are in setup.log", output);
        // Taking the text after the "== 3/3" header shows that the error was logged during the
        // game build step.
        Assert.Contains("error CS0103", Read("setup.log").Split("== 3/3")[1]);
    }
}
