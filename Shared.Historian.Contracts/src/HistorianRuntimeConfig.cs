/*
 * Plain settings classes with default values form one tree: the runtime root holds a mode string
 * plus remote-service and export sections. Each of those two sections gets its own retry policy,
 * so they can be tuned separately. Every nested section is created when its parent is constructed.
 */
namespace Shared.Historian.Contracts;

public sealed class HistorianRuntimeConfig
{
    /// <summary>
    /// Mode is a free string that defaults to "local"; nothing here limits its values.
    /// </summary>
    public string Mode { get; set; } = "local";
    public RemoteServiceConfig RemoteService { get; set; } = new();
    public ExportConfig Export { get; set; } = new();
}

public sealed class RemoteServiceConfig
{
    public string BaseUrl { get; set; } = "http://localhost:8090/";
    public string ApiKey { get; set; } = string.Empty;
    public int TimeoutMs { get; set; } = 5000;
    public int BatchSize { get; set; } = 100;
    public int FlushIntervalMs { get; set; } = 1000;
    public RetryPolicyConfig Retry { get; set; } = new();
    public OfflineBufferConfig OfflineBuffer { get; set; } = new();
}

public sealed class RetryPolicyConfig
{
    /// <summary>
    /// Defaults are six attempts, a 250 base delay, a 5000 max delay and jitter on. Nothing
    /// validates these values, so zero or negative numbers are kept as given.
    /// </summary>
    public int MaxAttempts { get; set; } = 6;
    public int BaseDelayMs { get; set; } = 250;
    public int MaxDelayMs { get; set; } = 5000;
    public bool Jitter { get; set; } = true;
}

public sealed class OfflineBufferConfig
{
    public string Path { get; set; } = "data/historian_offline_queue.jsonl";
    public int MaxMb { get; set; } = 128;
}

public sealed class ExportConfig
{
    /// <summary>
    /// Export starts disabled with an empty TargetUrl, so switching Enabled on by itself leaves no
    /// target set.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public string TargetUrl { get; set; } = string.Empty;
    public ExportAuthConfig Auth { get; set; } = new();
    public string Format { get; set; } = "json";
    public int BatchSize { get; set; } = 100;
    public int FlushIntervalMs { get; set; } = 1000;
    public RetryPolicyConfig Retry { get; set; } = new();
    public string DeadLetterPath { get; set; } = "data/historian_export_dlq.jsonl";
}

public sealed class ExportAuthConfig
{
    /// <summary>
    /// Auth defaults to type "none" with an empty Token.
    /// </summary>
    public string Type { get; set; } = "none";
    public string HeaderName { get; set; } = "Authorization";
    public string Token { get; set; } = string.Empty;
}
