using System.Text.Json.Serialization;

namespace CctvTracker;

/// <summary>Monitoring settings.</summary>
public class AppSettings
{
    /// <summary>
    /// Loop enforces a minimum of 5 seconds whatever this is set to.
    /// </summary>
    [JsonPropertyName("check_interval_seconds")]
    public int CheckIntervalSeconds { get; set; } = 15;

    [JsonPropertyName("down_threshold_seconds")]
    public int DownThresholdSeconds { get; set; } = 60;

    /// <summary>Pings slower than this show as amber / "Slow".</summary>
    [JsonPropertyName("slow_latency_ms")]
    public int SlowLatencyMs { get; set; } = 300;

    /// <summary>Minutes between "still offline" heartbeat alerts. 0 disables.</summary>
    [JsonPropertyName("heartbeat_minutes")]
    public int HeartbeatMinutes { get; set; } = 5;
}
