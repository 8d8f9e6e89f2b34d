// Stand-in for the launcher that the feed delivers and the bootstrap starts: it logs the game folder
// it was given and reports health, unless a file named "unhealthy" lies beside it.
if (File.Exists(Path.Combine(AppContext.BaseDirectory, "unhealthy")))
{
    return 1;
}

var gameRoot = Environment.GetEnvironmentVariable("OPENMU_GAME_ROOT")!;
File.AppendAllText(Path.Combine(gameRoot, "launcher-stub.log"), gameRoot + Environment.NewLine);
File.WriteAllText(Environment.GetEnvironmentVariable("OPENMU_BOOTSTRAP_HEALTH_PATH")!, "ready");
return 0;
