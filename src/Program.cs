/*
 * Launches a recompiled game executable, first running setup when the executable is missing, when
 * --rebuild is passed, or when the kit version text differs from the stamp left by the last
 * successful setup. Setup checks for the disc cue file, a .NET 10 SDK and the recompiler sources.
 * It then builds the recompiler, runs it on a JSON config, patches the files in generated/ with
 * text fixups, and builds the game into build/. Each tool's output is appended to setup.log
 * through a LogWriter whose one StreamWriter is shared by the stdout and stderr callbacks. Finally
 * the game is started from its own directory and raised to high priority.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

/// <summary>Recompiles the game from the user's disc when needed, then starts it.</summary>
internal class Program
{
    /// <summary>
    /// Main declares this struct without new, so all three fields must be assigned before it is
    /// passed by ref to the setup steps.
    /// </summary>
    private struct SetupPaths
    {
        public string Root;
        public string GamePath;
        public string CuePath;
    }

    /// <summary>
    /// Standard output and standard error events can arrive on different threads, so the lock keeps
    /// their writes to the shared StreamWriter from interleaving; the console write is outside the
    /// lock.
    /// </summary>
    private sealed class LogWriter(StreamWriter writer)
    {
        public void WriteLogLine(string? line, bool show)
        {
            // A null Data marks the end of a redirected stream, so it is skipped rather than
            // logged as a line.
            if (line is null) return;
            lock (writer) writer.WriteLine(line);
            if (show) Console.WriteLine("   " + line);
        }

        /// <summary>
        /// Stdout lines reach the window only if they contain "error" in any case or begin with
        /// "[RecompOne]"; for example "Build succeeded." is only logged, while "0 Error(s)" is also
        /// shown.
        /// </summary>
        public void OnOutputReceived(object sender, DataReceivedEventArgs e) =>
            WriteLogLine(e.Data, e.Data?.Contains("error", StringComparison.OrdinalIgnoreCase) == true ||
                                 e.Data?.StartsWith("[RecompOne]") == true);

        /// <summary>
        /// Every standard error line is both logged and shown.
        /// </summary>
        public void OnErrorReceived(object sender, DataReceivedEventArgs e) => WriteLogLine(e.Data, true);
    }

    /// <summary>
    /// Only called on the setup path, so a normal launch that needs no setup never opens a console.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern bool AllocConsole();

    private static int Main(string[] args)
    {
        SetupPaths paths;
        paths.Root = AppContext.BaseDirectory;
        paths.GamePath = Path.Combine(paths.Root, "build", "JetMoto2Recomp.exe");
        paths.CuePath = Path.Combine(paths.Root, "disc", "Jet Moto 2 - Championship Edition (USA).cue");

        // The flag is matched case-insensitively at any position in the arguments.
        bool force = args.Contains("--rebuild", StringComparer.OrdinalIgnoreCase);
        // A null kit version, from a missing version.txt, turns off both upgrade detection and
        // stamp writing.
        string? kitVersion = ReadTrimmedFile(Path.Combine(paths.Root, "version.txt"));
        string stamp = Path.Combine(paths.Root, "build", ".kit-version");

        // Fixups are text substitutions in generated/, so a game already built from an older kit keeps
        // missing them until it is rebuilt.
        bool upgraded = File.Exists(paths.GamePath) && kitVersion is not null && ReadTrimmedFile(stamp) != kitVersion;
        // A missing stamp reads as null, which never equals a non-null kit version, so an existing
        // build with no stamp counts as upgraded too.
        if (force || upgraded || !File.Exists(paths.GamePath))
        {
            AllocConsole();
            Console.Title = "Jet Moto 2 Recompiled - setup";
            if (upgraded && !force)
            {
                Console.WriteLine("Updated to " + kitVersion + ": rebuilding the game so the update takes effect.");
                Console.WriteLine("Your settings, cheats and memory cards in build\\ are kept.");
                Console.WriteLine();
            }
            // The stamp is written only after a successful setup, so a failed rebuild keeps the
            // old stamp and the next launch tries again.
            if (Setup(ref paths))
            {
                if (kitVersion is not null) File.WriteAllText(stamp, kitVersion);
            }
            else if (upgraded && !force && File.Exists(paths.GamePath))
            {
                // Only an automatic upgrade rebuild falls back to the existing executable; a
                // forced rebuild or a first install that fails returns exit code 1.
                Console.WriteLine();
                Console.WriteLine("The rebuild did not finish, so the previous build will start instead.");
                Console.WriteLine("Run JetMoto2.exe --rebuild to try again. Press Enter to continue.");
                Console.ReadLine();
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine("Setup did not finish. Press Enter to close.");
                Console.ReadLine();
                return 1;
            }
        }

        ProcessStartInfo start = new ProcessStartInfo(paths.GamePath);
        // The game runs with build/ as its working directory, which is where the kept settings and
        // memory cards live.
        start.WorkingDirectory = Path.GetDirectoryName(paths.GamePath)!;
        start.UseShellExecute = false;
        using Process? game = Process.Start(start);
        try
        {
            // Setting the priority can throw, and the empty catch ignores that so the launcher
            // still returns 0 without waiting for the game.
            if (game is not null) game.PriorityClass = ProcessPriorityClass.High;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// The prerequisite checks print guidance and stop before any tool runs. Each stage then
    /// returns false on its first failure, so a later stage never runs on a failed stage's output.
    /// </summary>
    private static bool Setup(ref SetupPaths paths)
    {
        Console.WriteLine("Jet Moto 2 Recompiled - first-run setup");
        Console.WriteLine("This recompiles the game from your own disc image. It takes a few minutes.");
        Console.WriteLine();

        if (!File.Exists(paths.CuePath))
        {
            Console.WriteLine("Disc image not found. Copy your dump of");
            Console.WriteLine("  Jet Moto 2 - Championship Edition (USA)   [SCUS-94167, 17 tracks]");
            Console.WriteLine("into this folder, keeping the Redump file names:");
            Console.WriteLine("  " + Path.Combine(paths.Root, "disc"));
            Console.WriteLine("The cue must be named: Jet Moto 2 - Championship Edition (USA).cue");
            return false;
        }
        if (!IsDotNet10SdkInstalled())
        {
            Console.WriteLine("The .NET 10 SDK is required to build the game.");
            Console.WriteLine("Install it from https://dotnet.microsoft.com/download/dotnet/10.0");
            Console.WriteLine("or run:  winget install Microsoft.DotNet.SDK.10");
            return false;
        }
        // This directory is both the project passed to dotnet build and the base of the executable
        // path used in step 2.
        string recompiler = Path.Combine(paths.Root, "RecompOne", "RecompOne.Recompiler");
        if (!Directory.Exists(recompiler))
        {
            Console.WriteLine("RecompOne sources are missing. In a git checkout run:");
            Console.WriteLine("  git submodule update --init");
            return false;
        }

        if (!Run("1/3  Building the recompiler", "dotnet",
                 ["build", recompiler, "-c", "Release", "--nologo", "-v", "q"], ref paths)) return false;
        // Step 2 runs the executable that step 1 built under bin/Release/net10.0, with the JSON
        // config as its only argument. ApplyFixups has to come after it, because it patches the
        // files in generated/.
        if (!Run("2/3  Recompiling the game from the disc", Path.Combine(recompiler, "bin", "Release", "net10.0", "recompone.exe"),
                 [Path.Combine(paths.Root, "config", "JetMoto2.json")], ref paths)) return false;
        if (!ApplyFixups(ref paths)) return false;
        if (!Run("3/3  Building the game", "dotnet",
                 ["build", Path.Combine(paths.Root, "JetMoto2Recomp.csproj"),
                  "-c", "Release", "-o", Path.Combine(paths.Root, "build"), "--nologo", "-v", "q"], ref paths)) return false;

        // Zero exit codes from every step are not enough; setup succeeds only if the game
        // executable now exists.
        return File.Exists(paths.GamePath);
    }

    /// <summary>Runs one tool and waits. All of its output goes to setup.log; error lines, progress lines and
    /// standard error also go to the window.</summary>
    private static bool Run(string title, string exe, string[] arguments, ref SetupPaths paths)
    {
        Console.WriteLine("== " + title);
        ProcessStartInfo start = new ProcessStartInfo(exe)
        {
            WorkingDirectory = paths.Root, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so paths containing spaces need no manual
        // quoting.
        foreach (string argument in arguments) start.ArgumentList.Add(argument);

        using Process? tool = Process.Start(start);
        // The log is appended across every run and setup, never truncated.
        string log = Path.Combine(paths.Root, "setup.log");
        using StreamWriter writer = new StreamWriter(log, append: true);

        LogWriter sink = new LogWriter(writer);
        writer.WriteLine("== " + title);
        // Handlers are attached before the Begin*ReadLine calls so no early lines are missed.
        tool!.OutputDataReceived += sink.OnOutputReceived;
        tool.ErrorDataReceived += sink.OnErrorReceived;
        tool.BeginOutputReadLine();
        tool.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the redirected streams to drain, so the
        // writer is not disposed while callbacks are still writing.
        tool.WaitForExit();

        if (tool.ExitCode == 0) return true;
        Console.WriteLine($"   failed with exit code {tool.ExitCode}; details are in setup.log");
        return false;
    }

    /// <summary>Replaces each fixup's find text where it occurs shortly after its anchor. Already-applied files
    /// are left alone, so setup can be re-run, and a moved anchor stops the build rather than silently skipping the fix.</summary>
    private static bool ApplyFixups(ref SetupPaths paths)
    {
        // The root must be an array of objects, each with string properties file, after, find and
        // replace.
        JsonElement fixups = JsonDocument.Parse(File.ReadAllText(Path.Combine(paths.Root, "config", "fixups.json"))).RootElement;
        foreach (JsonElement fixup in fixups.EnumerateArray())
        {
            string path = Path.Combine(paths.Root, "generated", Get("file", fixup));
            string text = File.ReadAllText(path);
            // If the replacement text already appears anywhere in the file, the fixup counts as
            // applied, which lets setup run again on the same files.
            if (text.Contains(Get("replace", fixup))) continue;
            int at = text.IndexOf(Get("after", fixup), StringComparison.Ordinal);
            // The search for find starts at the anchor, and the match must begin within 200
            // characters of the anchor's start. With the anchor at 1000, a match at 1150 is
            // applied; a match at 1250 fails.
            int found = at < 0 ? -1 : text.IndexOf(Get("find", fixup), at, StringComparison.Ordinal);
            if (found < 0 || found - at > 200)
            {
                Console.WriteLine($"   fixup not found in {Get("file", fixup)}: {Get("after", fixup)} ... {Get("find", fixup)}");
                return false;
            }
            // Only the first match after the anchor is replaced. The file is rewritten after each
            // fixup, so later fixups on the same file see the earlier edits.
            File.WriteAllText(path, string.Concat(text.AsSpan(0, found), Get("replace", fixup), text.AsSpan(found + Get("find", fixup).Length)));
        }
        return true;
    }

    /// <summary>
    /// A missing property throws instead of returning false, so a malformed fixups.json ends setup
    /// with an exception.
    /// </summary>
    private static string Get(string name, JsonElement fixup) => fixup.GetProperty(name).GetString()!;

    internal static string? ReadTrimmedFile(string path)
    {
        try
        {
            // Returns null when the file is missing or unreadable. Trimming drops a trailing
            // newline that would otherwise never match the kit version.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch { return null; }
    }

    internal static bool IsDotNet10SdkInstalled()
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "--list-sdks");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using Process? probe = Process.Start(info);
            string list = probe!.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            // Each line of the listing begins with an SDK version, and any line starting with
            // "10." counts. If dotnet cannot be started, the throw lands in the catch and gives
            // false.
            return list.Split('\n').Any(l => l.StartsWith("10."));
        }
        catch { return false; }
    }
}
