/*
 * Runs a single-instance bootstrap that keeps the OpenMU launcher installed and current, starts it
 * and waits for it to confirm a healthy start. It first checks the remote feed and either applies
 * the resulting plan or accepts the current manifest. If that online step fails, it falls back to
 * the installed release, or does a first install from a local seed feed when no manifest is
 * installed. The chosen release is launched and must write a health file whose path it receives
 * through its environment. If a release that was just applied fails that check, the last
 * transaction is rolled back and the previous release is launched once more.
 */
using System.Diagnostics;
using System.Reflection;
using OpenMU.Launcher.Core.Models;
using OpenMU.Launcher.Core.Patching;
using OpenMU.Launcher.Core.Security;
using OpenMU.Launcher.Core.Serialization;

namespace OpenMU.Bootstrap;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes both mutex names to the current logon session, so each user session
    /// gets its own instance.
    /// </summary>
    private const string BootstrapMutexName = @"Local\OpenMU.Season6.Bootstrap";
    private const string LauncherMutexName = @"Local\OpenMU.Season6.Launcher";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Creating the mutex with initial ownership reports through ownsMutex whether this process
        // won; a second bootstrap in the same session gets false and exits.
        var mutex = new Mutex(true, BootstrapMutexName, out var ownsMutex);
        try
        {
            // The bootstrap also stays out of the way when the launcher itself already holds its
            // own mutex.
            if (!ownsMutex
                || IsLauncherAlreadyRunning())
            {
                return;
            }

            using var form = new BootstrapForm();
            // The work starts only once the form is shown, so the window exists for progress and
            // status updates while the update runs.
            form.Shown += async (_, _) =>
            {
                try
                {
                    // ConfigureAwait(true) keeps every continuation on the UI thread, which
                    // form.Close and the message box below rely on.
                    await RunAsync(form).ConfigureAwait(true);
                    form.Close();
                }
                catch (Exception exception)
                {
                    // The failure is written to the log before the message box, so the log file
                    // that the box points to already contains the exception.
                    WriteFailureLog(exception);
                    MessageBox.Show(
                        "Не удалось обновить или запустить OpenMU Launcher.\n\n" + exception.Message
                        + "\n\nЛог: " + Path.Combine(AppContext.BaseDirectory, "bootstrap-error.log"),
                        "OpenMU Launcher",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    form.Close();
                }
            };
            Application.Run(form);
        }
        finally
        {
            // The mutex is held until the form closes and Run returns, which blocks other
            // bootstraps for that whole time.
            mutex.Dispose();
        }
    }

    private static async Task RunAsync(BootstrapForm form)
    {
        var configuration = BootstrapConfiguration.Load();
        var trustedKeys = LoadTrustedKeys();
        var minimumRelease = Version.Parse(configuration.MinimumLauncherReleaseVersion);
        // A missing assembly version falls back to 1.0.0 for the feed check.
        var bootstrapVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        var launcherRoot = Path.GetFullPath(AppContext.BaseDirectory);
        // The trailing separator is trimmed first because GetParent on "C:\Game\Launcher\" yields
        // "C:\Game\Launcher"; trimmed, it yields "C:\Game", the game root.
        var gameRoot = Directory.GetParent(launcherRoot.TrimEnd(Path.DirectorySeparatorChar))?.FullName
            ?? throw new InvalidDataException("The OpenMU game directory cannot be resolved.");
        var appRoot = Path.Combine(launcherRoot, "app");
        var stateRoot = Path.Combine(launcherRoot, ".openmu-bootstrap");
        Directory.CreateDirectory(appRoot);
        Directory.CreateDirectory(stateRoot);
        // Progress<T> captures the UI synchronization context here, so form.Report callbacks are
        // posted back to this thread.
        var progress = new Progress<PatchProgress>(form.Report);
        // Set only when files were actually replaced; it decides below whether a failed start may
        // be rolled back or is simply an error.
        var updateCommitted = false;
        ReleaseManifest? activeManifest = null;
        using (var coordinator = new UpdateCoordinator(
                   appRoot,
                   stateRoot,
                   configuration.RemoteFeedBaseUri,
                   configuration.ProductId,
                   trustedKeys,
                   configuration.AllowDevelopmentFileFeed,
                   minimumReleaseVersion: minimumRelease))
        {
            try
            {
                // Any exception from this check or from ApplyAsync lands in the catch below, which
                // then falls back to whatever manifest is already installed.
                var plan = await coordinator.CheckAsync(
                        configuration.Channel,
                        bootstrapVersion,
                        progress: progress)
                    .ConfigureAwait(true);
                // A plan with no downloads and no obsolete files means the installed files already
                // match, so only the manifest is accepted and nothing is written as an update.
                if (plan.Downloads.Count > 0 || plan.ObsoleteFiles.Count > 0)
                {
                    form.SetStatus("Установка новой версии лаунчера...");
                    await coordinator.ApplyAsync(plan, UpdateTransactionKind.Update, progress).ConfigureAwait(true);
                    updateCommitted = true;
                }
                else
                {
                    await coordinator.AcceptVerifiedCurrentManifestAsync(plan).ConfigureAwait(true);
                }

                activeManifest = plan.Manifest;
            }
            catch (Exception onlineException)
            {
                // Only the absence of any installed manifest authorizes OOBE.
                activeManifest = await coordinator.ReadInstalledManifestAsync(configuration.Channel)
                    .ConfigureAwait(true);
                // With an installed manifest the online failure is swallowed and that release is
                // launched as it is; only a missing manifest leads to the seed install.
                if (activeManifest is null)
                {
                    form.SetStatus("Первичная установка OpenMU Launcher...");
                    // SeedFeedDirectory is resolved relative to the launcher directory.
                    var seedRoot = Path.GetFullPath(Path.Combine(launcherRoot, configuration.SeedFeedDirectory));
                    if (!Directory.Exists(seedRoot))
                    {
                        // The online failure is kept as the inner exception, so the log shows why
                        // the remote feed was not used.
                        throw new InvalidOperationException(
                            "The remote launcher feed is unavailable and the signed seed is missing.",
                            onlineException);
                    }

                    // The trailing separator makes the URI a directory base, so relative file
                    // names resolve inside the seed folder instead of replacing its last segment.
                    var seedUri = new Uri(seedRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                    // The seed coordinator shares the same app and state roots and enables the
                    // file feed, because its feed is a local directory.
                    using var seedCoordinator = new UpdateCoordinator(
                        appRoot,
                        stateRoot,
                        seedUri,
                        configuration.ProductId,
                        trustedKeys,
                        allowDevelopmentFileFeed: true,
                        minimumReleaseVersion: minimumRelease);
                    var seedPlan = await seedCoordinator.CheckAsync(
                            configuration.Channel,
                            bootstrapVersion,
                            progress: progress)
                        .ConfigureAwait(true);
                    await seedCoordinator.ApplyAsync(seedPlan, UpdateTransactionKind.FirstInstall, progress)
                        .ConfigureAwait(true);
                    activeManifest = seedPlan.Manifest;
                    updateCommitted = true;
                }
            }

            // This re-check covers both paths: the offline fallback and the seed install must
            // still meet the minimum version; Version.Parse throws on a malformed version string.
            if (activeManifest is null || Version.Parse(activeManifest.ReleaseVersion) < minimumRelease)
            {
                throw new InvalidDataException("No trusted launcher release is installed.");
            }

            var launched = await LaunchAndWaitForHealthAsync(
                    appRoot,
                    gameRoot,
                    stateRoot,
                    activeManifest,
                    configuration.HealthTimeoutSeconds,
                    form)
                .ConfigureAwait(true);
            if (!launched)
            {
                // If nothing was replaced there is no earlier state to return to, so an unhealthy
                // start of the existing install is simply an error.
                if (!updateCommitted)
                {
                    throw new InvalidOperationException("The installed launcher did not report a healthy startup.");
                }

                // A crash must not leave the player stranded after their
                // executable has been replaced. Return the transaction's
                // complete previous state and retry with that known-good build.
                form.SetStatus("Новая версия не запустилась. Выполняется автоматический откат...");
                // The outer coordinator performs the rollback, and false means it found no
                // transaction to undo.
                if (!await coordinator.RollbackLastAsync(progress).ConfigureAwait(true))
                {
                    throw new InvalidOperationException("The new launcher failed and no rollback transaction is available.");
                }

                // The manifest is read again because the rollback restored the previous release,
                // whose entry point may differ.
                activeManifest = await coordinator.ReadInstalledManifestAsync(configuration.Channel)
                    .ConfigureAwait(true)
                    ?? throw new InvalidOperationException("The previous signed launcher manifest is unavailable after rollback.");
                // Only one retry is made; if the restored release also fails, the whole run fails
                // and the error is logged.
                if (!await LaunchAndWaitForHealthAsync(
                        appRoot,
                        gameRoot,
                        stateRoot,
                        activeManifest,
                        configuration.HealthTimeoutSeconds,
                        form).ConfigureAwait(true))
                {
                    throw new InvalidOperationException("The previous launcher was restored but did not report a healthy startup.");
                }
            }
        }
    }

    /// <summary>
    /// Returns true only if the launcher writes its health file before it exits and before the
    /// timeout; on timeout the process is killed.
    /// </summary>
    private static async Task<bool> LaunchAndWaitForHealthAsync(
        string appRoot,
        string gameRoot,
        string stateRoot,
        ReleaseManifest manifest,
        int timeoutSeconds,
        BootstrapForm form)
    {
        form.SetStatus("Запуск OpenMU Launcher...");
        var healthDirectory = Path.Combine(stateRoot, "health");
        Directory.CreateDirectory(healthDirectory);
        // A fresh GUID file name per launch means a file left by an earlier start cannot count as
        // a health signal for this one.
        var healthPath = Path.Combine(healthDirectory, Guid.NewGuid().ToString("N") + ".ready");
        var executable = Path.GetFullPath(Path.Combine(appRoot, manifest.Connection.MainExecutable));
        // The entry point from the manifest is resolved and must lie strictly inside appRoot
        // (case-insensitive); for example "..\x.exe" resolves beside the app folder and is
        // rejected.
        if (!executable.StartsWith(appRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The signed launcher entry point escapes the application directory.");
        }

        // The lease returned by the verifier is disposed only when this method returns, so it
        // covers both the process start and the whole health wait.
        await using var integrityLease = await ManifestFileVerifier.VerifyAndLockCriticalAsync(
            appRoot,
            manifest).ConfigureAwait(true);
        var startInfo = new ProcessStartInfo(executable)
        {
            WorkingDirectory = appRoot,
            UseShellExecute = false,
        };
        // The child process learns the game directory and the health file it must create only
        // through these environment variables.
        startInfo.Environment["OPENMU_GAME_ROOT"] = gameRoot;
        startInfo.Environment["OPENMU_BOOTSTRAP_HEALTH_PATH"] = healthPath;
        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException("Windows did not start OpenMU Launcher.");
        // Polls every 200 ms until the deadline; a 30-second timeout gives about 150 checks.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            // The health file is checked before the exit status, so a launcher that writes it and
            // exits right away still counts as healthy.
            if (File.Exists(healthPath))
            {
                File.Delete(healthPath);
                return true;
            }

            if (process.HasExited)
            {
                return false;
            }

            await Task.Delay(200).ConfigureAwait(true);
        }

        // Killing the process can race with its own exit, so any exception from Kill is ignored
        // and the result stays false.
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch
        {
            // Its already-exited race is indistinguishable from a successful stop.
        }

        return false;
    }

    private static IReadOnlyDictionary<string, byte[]> LoadTrustedKeys()
    {
        // The public keys are read from a resource embedded in this assembly, not from disk.
        using var stream = Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream("OpenMU.Bootstrap.trusted-keys.json")
                           ?? throw new InvalidDataException("The embedded trusted-key resource is missing.");
        // Builds an ordinal KeyId-to-key-bytes map: a duplicate KeyId makes ToDictionary throw,
        // and a non-Base64 key makes Convert throw.
        return (System.Text.Json.JsonSerializer.Deserialize<TrustedPublicKey[]>(stream, LauncherJson.Options)
                ?? throw new InvalidDataException("The embedded trusted-key resource is invalid."))
            .ToDictionary(key => key.KeyId, key => Convert.FromBase64String(key.PublicKey), StringComparer.Ordinal);
    }

    private static bool IsLauncherAlreadyRunning()
    {
        try
        {
            // OpenExisting succeeds only if some process has already created the named mutex; the
            // handle is closed at once because only its existence matters.
            using var _ = Mutex.OpenExisting(LauncherMutexName);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    private static void WriteFailureLog(Exception exception)
    {
        // Each failure is appended with a round-trip ("O") local timestamp, and exception.ToString
        // includes the stack trace and inner exceptions.
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "bootstrap-error.log"),
            $"[{DateTimeOffset.Now:O}] {exception}\r\n");
    }
}
