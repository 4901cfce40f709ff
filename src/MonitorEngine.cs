using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace CctvTracker;

/// <summary>
/// Runs one check cycle per interval: every enabled device gets pinged (ICMP) or TCP-connected.
/// Status transitions are buffered locally (so a network outage still keeps history)
/// and flushed to the server in batches. Checks within a cycle run in parallel up to a limit.
/// </summary>
public class MonitorEngine : IDisposable
{
    private readonly ApiClient _api;
    private readonly AppSettings _cfg;
    private readonly SemaphoreSlim _gate = new(60);
    private readonly List<StatusEvent> _pending = [];
    private readonly object _lock = new();
    // Checks of one cycle run in parallel, so their log lines are appended one at a time.
    private static readonly object _logLock = new();
    private CancellationTokenSource? _cts;

    private static string QueueFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CctvTracker", "queue.json");
    private static string LogFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CctvTracker", "events.log");

    public MonitorEngine(ApiClient api, AppSettings cfg)
    {
        _api = api;
        _cfg = cfg;
        LoadQueue();
    }

    public List<Device> Devices { get; private set; } = [];
    public event Action? Updated;
    public event Action<string>? ServerError;

    /// <summary>
    /// Devices are matched by Id; duplicate Ids in the current list make ToDictionary throw.
    /// </summary>
    public void SetDevices(List<Device> fresh)
    {
        // Keep live state across settings saves and list refreshes.
        var old = Devices.ToDictionary(d => d.Id);
        foreach (var d in fresh)
        {
            if (old.TryGetValue(d.Id, out var prev))
            {
                d.Status = prev.Status;
                d.LatencyMs = prev.LatencyMs;
                d.StatusSince = prev.StatusSince;
            }
            // Disabled devices rest at "paused" (manual only) until re-enabled.
            if (!d.Enabled)
            {
                d.Status = "paused";
                d.LatencyMs = 0;
            }
            else if (d.Status == "paused")
            {
                // A re-enabled device restarts as "unknown", so its first result is queued but not
                // written to the log.
                d.Status = "unknown";
                d.StatusSince = DateTime.Now;
            }
        }
        // The list is swapped whole rather than edited, so a running cycle keeps iterating the
        // list it already took.
        Devices = fresh;
        Updated?.Invoke();
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // The loop runs on a thread-pool task; Updated and ServerError are raised from that
        // thread, not the UI thread.
        _ = Task.Run(() => Loop(_cts.Token));
    }

    public void Stop() => _cts?.Cancel();
    public void Dispose() { Stop(); _cts?.Dispose(); }

    private async Task Loop(CancellationToken ct)
    {
        var cycle = 0;
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            // Devices is read once per cycle; a list swapped mid-cycle is picked up on the next
            // one.
            var due = Devices.Where(d => d.Enabled).ToList();

            // Run the whole cycle in parallel, limited by the gate.
            var tasks = due.Select(d => CheckOne(d, ct));
            // The gate caps concurrent checks at 60; the rest wait their turn inside CheckOne.
            await Task.WhenAll(tasks);

            Updated?.Invoke();

            // Flush buffered events every 2nd cycle, or sooner when something is pending.
            if (++cycle % 2 == 0 || HasPending())
                await Flush();

            var elapsed = DateTime.UtcNow - started;
            // Time spent checking is subtracted: a 15 second interval with a 4 second cycle waits
            // 11 seconds; a cycle over the interval starts the next at once.
            var wait = TimeSpan.FromSeconds(Math.Max(5, _cfg.CheckIntervalSeconds)) - elapsed;
            if (wait > TimeSpan.Zero) { try { await Task.Delay(wait, ct); } catch (TaskCanceledException) { } }
        }
    }

    /// <summary>Two attempts before declaring a device down — avoids one lost packet paging someone.</summary>
    private async Task CheckOne(Device d, CancellationToken ct)
    {
        // Cancellation while waiting throws before the try, so Release is only called after a
        // successful wait.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // TCP checks default to port 80 when no port is set; anything other than "tcp" is
            // pinged.
            var (ok, ms) = d.CheckType == "tcp"
                ? await TcpCheck(d.Ip, d.CheckPort ?? 80)
                : await PingCheck(d.Ip);

            // A latency equal to the slow limit still counts as "up"; only strictly greater is
            // "slow".
            var next = !ok ? "down" : ms > _cfg.SlowLatencyMs ? "slow" : "up";
            d.LatencyMs = ms;
            if (next != d.Status)
            {
                var prev = d.Status;
                d.Status = next;
                d.StatusSince = DateTime.Now;
                Enqueue(d, next, ms);
                // The first result after "unknown" is still queued for the server but kept out of
                // the local log.
                if (prev != "unknown") AppendLog($"{d.Name} ({d.Ip}) {prev} -> {next}");
            }
        }
        catch (OperationCanceledException) { }
        finally { _gate.Release(); }
    }

    internal static async Task<(bool up, long ms)> PingCheck(string host)
    {
        using var ping = new Ping();
        for (var i = 0; i < 2; i++)
        {
            try
            {
                // Each attempt waits up to 1500 ms, so a dead host costs about 3 seconds.
                var reply = await ping.SendPingAsync(host, 1500);
                if (reply.Status == IPStatus.Success) return (true, reply.RoundtripTime);
            }
            catch { /* retry */ }
        }
        return (false, 0);
    }

    private static async Task<(bool up, long ms)> TcpCheck(string host, int port)
    {
        for (var i = 0; i < 2; i++)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient();
                // A fresh 2 second timeout per attempt; a timeout lands in the catch and counts as
                // a failed try.
                using var cts = new CancellationTokenSource(2000);
                await client.ConnectAsync(host, port, cts.Token);
                return (true, sw.ElapsedMilliseconds);
            }
            catch { /* retry */ }
        }
        return (false, 0);
    }

    // ---- buffered event queue (local persistence) --------------------------

    private void Enqueue(Device d, string status, long ms)
    {
        lock (_lock)
        {
            _pending.Add(new StatusEvent
            {
                DeviceId = d.Id,
                Status = status,
                LatencyMs = status == "down" ? null : ms,
                At = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            });
            // The queue keeps only the newest 5000 events, dropping the oldest first.
            if (_pending.Count > 5000) _pending.RemoveRange(0, _pending.Count - 5000);
            // Saved on every event so transitions survive a restart before they are sent.
            SaveQueue();
        }
    }

    private bool HasPending()
    {
        lock (_lock) return _pending.Count > 0;
    }

    private async Task Flush()
    {
        List<StatusEvent> batch;
        // At most 500 events go per request; the rest wait for later flushes.
        lock (_lock) batch = _pending.Take(500).ToList();
        if (batch.Count == 0) return;
        try
        {
            await _api.SendStatus(batch);
            lock (_lock)
            {
                // Only the sent prefix is removed; events added during the send stay. Min guards
                // against trimming having shortened the list meanwhile.
                _pending.RemoveRange(0, Math.Min(batch.Count, _pending.Count));
                SaveQueue();
            }
        }
        catch (ApiException apiEx) when (apiEx.Http is 401 or 402 or 403)
        {
            ServerError?.Invoke(apiEx.Message);
        }
        catch (ApiException) { /* network/server issue - keep queueing */ }
    }

    private void SaveQueue()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(QueueFile)!);
            // Callers hold _lock, so the list cannot change while it is serialised.
            File.WriteAllText(QueueFile, JsonSerializer.Serialize(_pending));
        }
        catch { }
    }

    private void LoadQueue()
    {
        try
        {
            if (File.Exists(QueueFile))
                _pending.AddRange(JsonSerializer.Deserialize<List<StatusEvent>>(File.ReadAllText(QueueFile)) ?? []);
        }
        catch { }
    }

    private static void AppendLog(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            lock (_logLock) File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }
}
