/*
 * Exercises Program.Install end to end inside a temporary test root that Product redirects every
 * folder to. Each test builds a setup by zipping files and appending them with pack.sh through
 * bash, then checks what the installed folder holds afterward. On this platform Install is
 * expected to throw PlatformNotSupportedException once the files are in place. The tests depend on
 * bash and chattr being present.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using PhotoPrint.Install;
using Xunit;

namespace PhotoPrint.Setup.Tests;

// One class, so that the tests that share the log file, the test root and the instance mutex run one at a time.
public sealed class InstallTests
{
    private static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "lornenor-setup-tests");
    private static readonly string Work = Path.Combine(TestRoot, "work");
    /// <summary>
    /// The program file with the text "new", so the tests can tell it from the "old" one that
    /// Installed writes.
    /// </summary>
    private static readonly (string, string?) Executable = (Product.ExecutableFile, "new");

    // Product reads the test root once, so it is set before Product is first read.
    static InstallTests() => Environment.SetEnvironmentVariable("LORNENOR_SETUP_TEST_ROOT", TestRoot);

    public InstallTests()
    {
        // Each test starts from an empty root. The variable was already set in the static
        // constructor, so Product's folders point here.
        if (Directory.Exists(TestRoot)) Directory.Delete(TestRoot, true);
        Directory.CreateDirectory(Work);
        // Defaults to removing the test version; the theory overrides it.
        Program.RemoveLegacyPilot = true;
    }

    [Fact]
    public void Install_ReplacesTheInstalledVersion_ThenNeedsTheWindowsShell()
    {
        Installed();
        // "logs/" with no text becomes a folder entry, which exercises the folder branch of the
        // extraction.
        var setup = Pack(Executable, ("data/sizes.json", "{}"), ("logs/", null));

        Assert.Throws<PlatformNotSupportedException>(() => Program.Install(true, null, setup, CancellationToken.None));

        Assert.Equal("new", File.ReadAllText(Product.Executable));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(Product.App, "data", "sizes.json")));
        Assert.True(Directory.Exists(Path.Combine(Product.App, "logs")));
        Assert.False(File.Exists(Path.Combine(Product.App, "old.txt")));
        // Only "app" may remain, so any staging or backup folder must be gone after the swap.
        Assert.Equal(new[] { "app" }, Directory.GetDirectories(Product.Root).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(Product.Root, Product.Marker)));
    }

    [Fact]
    public void Install_RefusesAFolderItDidNotMake()
    {
        Directory.CreateDirectory(Product.Root);
        File.WriteAllText(Path.Combine(Product.Root, "foreign.txt"), "theirs");

        // The root exists but lacks the marker file, so Install must refuse before writing
        // anything there.
        Assert.Throws<IOException>(() => Program.Install(true, null, Pack(Executable), CancellationToken.None));

        Assert.Equal(new[] { "foreign.txt" }, Directory.GetFileSystemEntries(Product.Root).Select(Path.GetFileName));
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(Product.Root, "foreign.txt")));
    }

    [Fact]
    public void Install_RefusesWhileTheProgramRuns()
    {
        Installed();
        // The mutex is created without being owned; the test expects its existence alone to block
        // the install.
        using var running = new Mutex(false, PackageExtraction.InstanceMutex);

        Assert.Throws<InvalidOperationException>(() => Program.Install(true, null, Pack(Executable), CancellationToken.None));

        Assert.Equal("old", File.ReadAllText(Product.Executable));
    }

    [Fact]
    public void BadPackages_KeepTheInstalledVersion()
    {
        Installed();
        var plain = Path.Combine(Work, "plain.exe");
        File.WriteAllText(plain, "MZ no package");
        var damaged = Pack(Executable);
        var bytes = File.ReadAllBytes(damaged);
        // Offset 40 lies past the 8-byte "MZ setup" stub, inside the zip, so the SHA-256 check
        // fails.
        bytes[40] ^= 0xFF;
        File.WriteAllBytes(damaged, bytes);

        // This 13-byte file is shorter than the 100-byte trailer, so no package is found.
        Assert.Throws<InvalidDataException>(() => Program.Install(true, null, plain, CancellationToken.None));
        Assert.Throws<InvalidDataException>(() => Program.Install(true, null, damaged, CancellationToken.None));
        // A valid package that lacks the program file must be rejected as well.
        Assert.Throws<IOException>(() => Program.Install(true, null, Pack(("readme.txt", "no program")), CancellationToken.None));

        Assert.Equal("old", File.ReadAllText(Product.Executable));
        Assert.Equal(new[] { "app" }, Directory.GetDirectories(Product.Root).Select(Path.GetFileName));
    }

    // A leftover app.new that can't be moved (append-only, the Linux form of a locked folder) makes the swap fail
    // after the installed version was moved aside.
    [Fact]
    public void AFailedSwap_PutsTheInstalledVersionBack()
    {
        Installed();
        var staging = Path.Combine(Product.Root, "app.new");
        Directory.CreateDirectory(staging);
        // The finally block clears the attribute so that the next constructor can delete the root.
        Run("chattr", "+a", staging);
        try
        {
            Assert.Throws<UnauthorizedAccessException>(() => Program.Install(true, null, Pack(Executable), CancellationToken.None));

            Assert.Equal("old", File.ReadAllText(Product.Executable));
        }
        finally { Run("chattr", "-a", staging); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Install_RemovesTheTestVersionOnlyWhenAsked_KeepingItsData(bool remove)
    {
        var legacy = Program.LegacyPaths;
        // The data lies beside the Programs folder rather than inside it, so removing the test
        // version must leave it.
        var data = Path.Combine(Product.Folder(Environment.SpecialFolder.LocalApplicationData, TestRoot), Product.LegacyName, "orders.json");
        foreach (var file in new[] { Path.Combine(legacy.ProgramFolder, "pilot.exe"), legacy.StartMenuShortcut, legacy.DesktopShortcut, data })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "");
        }
        Program.RemoveLegacyPilot = remove;

        Assert.Throws<PlatformNotSupportedException>(() => Program.Install(false, null, Pack(Executable), CancellationToken.None));

        Assert.Equal(!remove, Directory.Exists(legacy.ProgramFolder));
        Assert.Equal(!remove, File.Exists(legacy.StartMenuShortcut));
        Assert.Equal(!remove, File.Exists(legacy.DesktopShortcut));
        Assert.True(File.Exists(data));
    }

    [Fact]
    public void WaitForProgramToClose_ReturnsAtTheLimitOrOnceTheMutexIsGone()
    {
        // This mutex is not wrapped in using; the delayed task below disposes of it.
        var running = new Mutex(false, PackageExtraction.InstanceMutex);
        var clock = Stopwatch.StartNew();
        Program.WaitForProgramToClose(null, TimeSpan.FromSeconds(1));
        // The upper bound leaves room for a slow machine.
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));

        // Closing the handle after about one second should let the 60-second wait return early.
        _ = Task.Delay(1000).ContinueWith(_ => running.Dispose());
        clock.Restart();
        Program.WaitForProgramToClose(null, TimeSpan.FromSeconds(60));
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void SetupText_FollowsTheUserInterfaceLanguage()
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            // Only the two-letter code "bg" selects Bulgarian; de-DE falls back to English.
            CultureInfo.CurrentUICulture = new CultureInfo("bg-BG");
            Assert.Equal("Отказ", SetupText.S("Cancel", "Отказ"));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("Cancel", SetupText.S("Cancel", "Отказ"));
        }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    // An installed version: the marker, and the old program beside a file the new package lacks.
    private static void Installed()
    {
        Directory.CreateDirectory(Product.App);
        // The marker shows that Install made this folder itself; without it Install refuses the
        // folder.
        File.WriteAllText(Path.Combine(Product.Root, Product.Marker), Product.Name);
        File.WriteAllText(Product.Executable, "old");
        // The package lacks old.txt, so its absence afterward proves the folder was replaced
        // rather than overlaid.
        File.WriteAllText(Path.Combine(Product.App, "old.txt"), "");
    }

    // A setup made as README says: a zip of the files (a null text makes a folder entry), appended by pack.sh.
    private static string Pack(params (string Name, string? Text)[] files)
    {
        var zip = Path.Combine(Work, "app.zip");
        // ZipFile.Open in Create mode fails on an existing file, and every Pack reuses app.zip.
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
            {
                var entry = archive.CreateEntry(name);
                if (text is not null)
                    using (var writer = new StreamWriter(entry.Open())) writer.Write(text);
            }
        File.WriteAllText(Path.Combine(Work, "Setup.exe"), "MZ setup");
        // A fresh name keeps several setups built in one test apart.
        var output = Path.Combine(Work, Guid.NewGuid().ToString("N") + ".exe");
        Run("bash", PackScript(), Path.Combine(Work, "Setup.exe"), zip, output);
        return output;
    }

    private static void Run(string command, params string[] arguments)
    {
        using var process = Process.Start(command, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// CallerFilePath is the source file's path at compile time, so pack.sh is found in the source
    /// tree and not in the build output.
    /// </summary>
    private static string PackScript([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "pack.sh");
}
