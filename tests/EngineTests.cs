using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CctvTracker.Tests;

public class EngineTests
{
    private static readonly string Queue = Stand.AppData("queue.json");

    [Fact]
    public async Task Live_monitoring_checks_by_ping_and_tcp_and_sends_the_changes()
    {
        var api = await Stand.SignIn();
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var shut = new TcpListener(IPAddress.Loopback, 0);
        shut.Start();
        shut.Stop();
        int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;
        using var engine = new MonitorEngine(api, new AppSettings());
        engine.SetDevices([
            new Device { Id = 1, Ip = "127.0.0.1" },
            new Device { Id = 2, Ip = "127.0.0.1", CheckType = "tcp", CheckPort = Port(open) },
            new Device { Id = 3, Ip = "127.0.0.1", CheckType = "tcp", CheckPort = Port(shut) },
            new Device { Id = 4, Ip = "camera.invalid" },
        ]);
        engine.Start();
        // Every change is queued as it happens, so the queue is empty again only once they are sent.
        await Stand.Until(() => engine.Devices.All(d => d.Status != "unknown") && File.ReadAllText(Queue) == "[]");
        open.Stop();
        Assert.Equal(["up", "up", "down", "down"], engine.Devices.Select(d => d.Status));
    }

    [Fact]
    public async Task Changes_stay_queued_while_the_service_is_down_and_a_refused_session_signs_out()
    {
        using (var offline = new MonitorEngine(new ApiClient("http://127.0.0.1:9/"), new AppSettings()))
        {
            offline.SetDevices([new Device { Id = 7, Ip = "127.0.0.1" }]);
            offline.Start();
            await Stand.Until(() => offline.Devices[0].Status == "up");
            await Task.Delay(1000);
        }
        Assert.Contains("\"device_id\":7", File.ReadAllText(Queue));

        // A new engine sends what the last one left, and the service refuses the token.
        var refused = new TaskCompletionSource<string>();
        using var engine = new MonitorEngine(new ApiClient(Stand.Url) { Token = "stale" }, new AppSettings());
        engine.ServerError += refused.SetResult;
        engine.Start();
        Assert.Same(refused.Task, await Task.WhenAny(refused.Task, Task.Delay(10000)));
        Assert.Equal("Your session has ended. Please sign in again.", await refused.Task);
        Assert.Contains("\"device_id\":7", File.ReadAllText(Queue));
    }

    [Fact]
    public void A_refreshed_list_keeps_live_state_and_disabled_devices_rest_at_paused()
    {
        using var engine = new MonitorEngine(new ApiClient(Stand.Url), new AppSettings());
        var since = DateTime.Now.AddMinutes(-5);
        engine.SetDevices([
            new Device { Id = 1, Status = "down", StatusSince = since },
            new Device { Id = 2, Status = "up", LatencyMs = 40 },
            new Device { Id = 3, MonitorEnabled = 0 },
        ]);
        Assert.Equal(["down", "up", "paused"], engine.Devices.Select(d => d.Status));

        engine.SetDevices([new Device { Id = 1 }, new Device { Id = 2, MonitorEnabled = 0 }, new Device { Id = 3 }, new Device { Id = 4 }]);
        Assert.Equal(["down", "paused", "unknown", "unknown"], engine.Devices.Select(d => d.Status));
        Assert.Equal((since, 0L), (engine.Devices[0].StatusSince, engine.Devices[1].LatencyMs));
    }

    [Fact]
    public async Task Heartbeats_reach_the_service_and_a_refused_token_raises_ServerError()
    {
        var api = await Stand.SignIn();
        await api.Heartbeat(2, 1, null);
        string? error = null;
        var hb = new HeartbeatService(api, new AppSettings(), () => (2, 1));
        hb.ServerError += m => error = m;
        await hb.Beat();
        Assert.Null(error);

        await api.Logout();
        await hb.Beat();
        Assert.Equal("Your session has ended. Please sign in again.", error);
    }
}
