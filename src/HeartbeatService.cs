namespace CctvTracker;

/// <summary>
/// Every HeartbeatMinutes minutes (0 disables) sends the up / down counts to the service, which
/// alerts while any device is down. On a normal exit one more beat carries the reason.
/// </summary>
public class HeartbeatService(ApiClient api, AppSettings cfg, Func<(int up, int down)> counts) : IDisposable
{
    private System.Threading.Timer? _timer;

    /// <summary>Raised, off the UI thread, when the service refuses the session (401, 402, 403).</summary>
    public event Action<string>? ServerError;

    public void Start()
    {
        if (cfg.HeartbeatMinutes <= 0) return;
        var every = TimeSpan.FromMinutes(cfg.HeartbeatMinutes);
        _timer = new System.Threading.Timer(_ => _ = Beat(), null, every, every);
    }

    internal async Task Beat()
    {
        var (up, down) = counts();
        try { await api.Heartbeat(up, down, null).ConfigureAwait(false); }
        catch (ApiException ex) when (ex.Http is 401 or 402 or 403) { ServerError?.Invoke(ex.Message); }
        catch (ApiException) { /* network/server issue - the next beat tries again */ }
    }

    /// <summary>Sends the exit beat, waiting a few seconds at most; never throws.</summary>
    public void SendExitBlocking(string reason)
    {
        var (up, down) = counts();
        try { Task.Run(() => api.Heartbeat(up, down, reason)).Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { }
    }

    public void Dispose() => _timer?.Dispose();
}
