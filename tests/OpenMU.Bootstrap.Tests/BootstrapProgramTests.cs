/*
 * End-to-end tests that copy the built OpenMU.Bootstrap.exe into a fresh temporary game folder and
 * run it as a separate process against file feeds. Publish writes a signed release into either the
 * seed folder beside the bootstrap or the remote feed folder. Run writes the bootstrap's settings
 * and waits for exit or an error log. The assertions read the app folder, the installed manifest
 * and launcher-stub.log, which gains one line per launcher start.
 */
using System.Diagnostics;
using System.Windows.Forms;
using OpenMU.Launcher.Core.Models;
using Xunit;
using Publisher = OpenMU.FeedPublisher.FeedPublisher;

namespace OpenMU.Bootstrap.Tests;

public sealed class BootstrapProgramTests : IDisposable
{
    /// <summary>
    /// Parent of this test assembly's folder, where the bootstrap and launcher build outputs sit in
    /// sibling folders.
    /// </summary>
    private static readonly string BinRoot = Path.Combine(AppContext.BaseDirectory, "..");
    private readonly string _gameRoot = Path.Combine(Path.GetTempPath(), "openmu-" + Guid.NewGuid().ToString("N"));

    public BootstrapProgramTests()
    {
        Directory.CreateDirectory(LauncherRoot);
        foreach (var file in Directory.GetFiles(Path.Combine(BinRoot, "OpenMU.Bootstrap")))
        {
            File.Copy(file, Path.Combine(LauncherRoot, Path.GetFileName(file)));
        }
    }

    private string LauncherRoot => Path.Combine(_gameRoot, "launcher");

    private string AppRoot => Path.Combine(LauncherRoot, "app");

    /// <summary>
    /// Top-level app file names in ordinal order, so uppercase sorts first: "OpenMU.Launcher.exe"
    /// comes before "data.txt".
    /// </summary>
    private IEnumerable<string> AppFiles =>
        Directory.GetFiles(AppRoot).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal);

    private string[] LauncherStarts => File.ReadAllLines(Path.Combine(_gameRoot, "launcher-stub.log"));

    private string InstalledManifest =>
        File.ReadAllText(Path.Combine(LauncherRoot, ".openmu-bootstrap", "installed", "stable", "manifest.json"));

    public void Dispose() => Directory.Delete(_gameRoot, true);

    [Theory]
    [InlineData(@"Local\OpenMU.Season6.Bootstrap")]
    [InlineData(@"Local\OpenMU.Season6.Launcher")]
    public void SecondBootstrapOrRunningLauncherExitsAtOnce(string heldMutex)
    {
        // The mutex is created owned by the test thread and the entry point runs on another STA
        // thread, as Windows Forms needs, so the name stays held throughout.
        using var held = new Mutex(true, heldMutex);
        var thread = new Thread(() => typeof(BootstrapForm).Assembly.EntryPoint!.Invoke(null, null)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
        // No app folder beside the test assembly shows it quit before installing anything.
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "app")));
    }

    [Fact]
    public void ProgressWindowShowsTheStageAndAPercentage()
    {
        using var form = new BootstrapForm();
        form.Report(new PatchProgress(PatchStage.DownloadingFiles, "a.dll", 99.6));
        Assert.Equal("Загрузка лаунчера: a.dll", form.Controls.OfType<Label>().Single().Text);
        var progress = form.Controls.OfType<ProgressBar>().Single();
        // 99.6 must show as 100, not truncated to 99.
        Assert.Equal((ProgressBarStyle.Continuous, 100), (progress.Style, progress.Value));
    }

    [Fact]
    public void FirstRunInstallsTheSignedSeedAndStartsTheLauncher()
    {
        // Only the seed exists; the remote feed folder is never created in this test.
        Publish("launcher/seed", "1.0.0");
        Assert.Equal("", Run());
        Assert.True(File.Exists(Path.Combine(AppRoot, "OpenMU.Launcher.exe")));
        Assert.Equal([_gameRoot], LauncherStarts);
    }

    [Fact]
    public void UpdateFromTheFeedAddsChangesAndRemovesFiles()
    {
        Publish("launcher/seed", "1.0.0", ("data.txt", "1"), ("old.txt", "1"));
        Assert.Equal("", Run());
        // 1.1.0 changes data.txt, adds new.txt and drops old.txt, which the installed 1.0.0
        // manifest lists, so old.txt must be deleted as obsolete.
        Publish("feed", "1.1.0", ("data.txt", "2"), ("new.txt", "2"));
        Assert.Equal("", Run());
        Assert.Equal(["OpenMU.Launcher.exe", "data.txt", "new.txt"], AppFiles);
        Assert.Equal("2", File.ReadAllText(Path.Combine(AppRoot, "data.txt")));
        Assert.Contains("\"1.1.0\"", InstalledManifest);
        Assert.Equal(2, LauncherStarts.Length);
    }

    [Fact]
    public void UpToDateFeedRecordsItsVerifiedManifest()
    {
        Publish("launcher/seed", "1.0.0", ("data.txt", "1"));
        Assert.Equal("", Run());
        // Same files, newer version: nothing needs downloading, yet the installed manifest must
        // move to 1.0.1.
        Publish("feed", "1.0.1", ("data.txt", "1"));
        Assert.Equal("", Run());
        Assert.Contains("\"1.0.1\"", InstalledManifest);
        Assert.Equal(2, LauncherStarts.Length);
    }

    [Fact]
    public void OfflineRunStartsTheInstalledLauncher()
    {
        Publish("launcher/seed", "1.0.0");
        Assert.Equal("", Run());
        // With the seed gone and no remote feed, the second start must come from the installed app
        // alone.
        Directory.Delete(Path.Combine(LauncherRoot, "seed"), true);
        Assert.Equal("", Run());
        Assert.Equal(2, LauncherStarts.Length);
    }

    [Fact]
    public void InstalledReleaseUnderTheMinimumIsRefused()
    {
        Publish("launcher/seed", "1.0.0");
        Assert.Equal("", Run());
        // Both the installed release and the seed are 1.0.0, below the 1.1.0 minimum, so nothing
        // is started.
        Assert.Contains("No trusted launcher release is installed.", Run(minimumRelease: "1.1.0"));
        Assert.Single(LauncherStarts);
    }

    [Fact]
    public void NewLauncherWithoutHealthIsRolledBack()
    {
        Publish("launcher/seed", "1.0.0", ("data.txt", "1"), ("old.txt", "1"));
        Assert.Equal("", Run());
        // The "unhealthy" file shipped in 1.1.0 keeps the new launcher from reporting health, so
        // old.txt, data.txt "1" and the 1.0.0 manifest must all come back.
        Publish("feed", "1.1.0", ("data.txt", "2"), ("unhealthy", ""));
        Assert.Equal("", Run());
        Assert.Equal(["OpenMU.Launcher.exe", "data.txt", "old.txt"], AppFiles);
        Assert.Equal("1", File.ReadAllText(Path.Combine(AppRoot, "data.txt")));
        Assert.Contains("\"1.0.0\"", InstalledManifest);
        Assert.Equal(2, LauncherStarts.Length);
    }

    [Fact]
    public void BadSettingsAreLoggedBesideTheExe()
    {
        // "latest" is not a version, so the settings are rejected before any install.
        Assert.Contains("The bootstrap production configuration is invalid.", Run(minimumRelease: "latest"));
        Assert.False(Directory.Exists(AppRoot));
    }

    private void Publish(string feed, string version, params (string Name, string Text)[] files)
    {
        // Each release holds the given text files plus the built launcher exe and is signed by
        // Publisher.Main with the development key for channel stable.
        var release = UpdateCoordinatorTests.Release(Path.Combine(_gameRoot, "release-" + version), files);
        File.Copy(Path.Combine(BinRoot, "OpenMU.Launcher", "OpenMU.Launcher.exe"), Path.Combine(release, "OpenMU.Launcher.exe"));
        Publisher.Main([release, Path.Combine(_gameRoot, feed), "stable", version, "OpenMU.Launcher.exe"]);
    }

    // The error dialog stays open, so a run that logs an error is ended here.
    private string Run(string minimumRelease = "1.0.0")
    {
        // The remote feed is the game folder's feed directory as a file URI, accepted through
        // allowDevelopmentFileFeed; seedFeedDirectory names the folder that
        // Publish("launcher/seed", ...) fills.
        File.WriteAllText(Path.Combine(LauncherRoot, "bootstrap.production.json"),
            $$"""
              {"productId": "openmu-launcher", "channel": "stable", "minimumLauncherReleaseVersion": "{{minimumRelease}}",
               "remoteFeedBaseUri": "{{new Uri(Path.Combine(_gameRoot, "feed") + "/")}}", "seedFeedDirectory": "seed",
               "allowDevelopmentFileFeed": true}
              """);
        var log = Path.Combine(LauncherRoot, "bootstrap-error.log");
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(LauncherRoot, "OpenMU.Bootstrap.exe"))
        {
            UseShellExecute = false,
        })!;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Polls every 200 ms until the process exits, an error log appears or 60 seconds pass.
        while (!process.WaitForExit(200) && !File.Exists(log) && DateTime.UtcNow < deadline)
        {
        }

        if (!process.HasExited)
        {
            Thread.Sleep(500);
            process.Kill();
        }

        return File.Exists(log) ? File.ReadAllText(log) : "";
    }
}
