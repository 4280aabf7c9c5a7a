// Stand-in for a running training module as the manager supervises it: sends a HeartbeatMessage
// JSON line each second on the manager's heartbeat pipe and, as the CyviVel game (App_3), its state
// "Waiting" on the game-state pipe. The manager passes the module id and pipe names in the
// environment (EVRENIX_APP_ID, EVRENIX_HEARTBEAT_PIPE, EVRENIX_GAME_STATE_PIPE). It exits when the
// manager closes it or closes its pipe. Launched managed, the tracker also writes
// data/BallTracker/fixture-context.json from the central configuration it loaded.
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class ModuleRun
{
    public static int Run(string[] args)
    {
        StartupReport.Write(args);
        WriteContext(args);
        var appId = Environment.GetEnvironmentVariable("EVRENIX_APP_ID");
        var heartbeatPipe = Environment.GetEnvironmentVariable("EVRENIX_HEARTBEAT_PIPE");
        var gamePipe = appId == "App_3" ? Environment.GetEnvironmentVariable("EVRENIX_GAME_STATE_PIPE") : null;
        if (appId is null || heartbeatPipe is null)
        {
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
        try
        {
            using var heartbeat = Connect(heartbeatPipe);
            using var game = gamePipe is null ? null : Connect(gamePipe);
            while (true)
            {
                heartbeat.WriteLine(JsonSerializer.Serialize(new { AppId = appId, Status = "Running", MemoryUsageMb = Environment.WorkingSet / 1048576.0, ManualShutdown = false }));
                game?.WriteLine("Waiting");
                Thread.Sleep(1000);
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            // The manager is gone or closed the pipe.
            return 0;
        }
    }

    private static StreamWriter Connect(string name)
    {
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
        pipe.Connect(5000);
        return new StreamWriter(pipe) { AutoFlush = true };
    }

    private static void WriteContext(string[] args)
    {
        var root = OtaCommands.Value(args, "--talrafen-root");
        if (root is null || OtaCommands.Value(args, "--module-id") != "balltracker" || OtaCommands.Value(args, "--config-mode") != "managed") return;
        var config = JsonNode.Parse(File.ReadAllText(OtaCommands.ConfigPath(root, "BallTracker")))!;
        var path = Path.Combine(root, "data", "BallTracker", "fixture-context.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, new JsonObject { ["CameraIndex"] = config["camera"]?["index"]?.GetValue<int>(), ["ConfigMode"] = "managed" }.ToJsonString());
    }
}
