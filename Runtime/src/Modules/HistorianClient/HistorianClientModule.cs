/*
 * Records runtime tag changes as historian samples and answers history queries, either through a
 * local SQLite-backed HistorianManager or a remote HTTP service, chosen by the "mode" setting.
 * Initialize parses config, builds the local store or the HTTP client and offline file, then
 * subscribes to tags so OnTagChanged routes each change to the local manager or a queue. In remote
 * mode a background thread posts that queue in batches with retries, and Stop spills leftovers to
 * a JSON-lines file that the next Initialize reloads. An optional export path has its own queue,
 * thread and retries, and dead-letters samples it cannot deliver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.Historian;
using Runtime.Modules.TagsEngine;
using Shared.Historian.Contracts;

namespace Runtime.Modules.HistorianClient;

public sealed class HistorianClientModule : ModuleBase, IHistorianQuery
{
    private readonly HistorianManager _localManager = new HistorianManager();
    /// <summary>
    /// Case-insensitive, so configured tag names differing only in case subscribe once.
    /// </summary>
    private readonly HashSet<string> _subscribedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by OnTagChanged on tag callbacks and by LoadOfflineQueue; drained by the remote
    /// writer thread and, on Stop, by FlushQueueToDisk.
    /// </summary>
    private readonly ConcurrentQueue<HistorianSampleDto> _remoteQueue = new ConcurrentQueue<HistorianSampleDto>();
    /// <summary>
    /// Fed by OnTagChanged in both modes when export is enabled; drained by the export thread and,
    /// on Stop, into the dead-letter file.
    /// </summary>
    private readonly ConcurrentQueue<HistorianSampleDto> _exportQueue = new ConcurrentQueue<HistorianSampleDto>();
    private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    private readonly Random _random = Random.Shared;
    private HistorianRuntimeConfig _runtimeConfig = new HistorianRuntimeConfig();
    private TagManager? _tagManager;
    private HttpClient? _httpClient;
    private Thread? _remoteWriterThread;
    private readonly AutoResetEvent _writerWake = new AutoResetEvent(false);
    private readonly AutoResetEvent _exportWake = new AutoResetEvent(false);
    /// <summary>
    /// Shared run flag for both writer loops; clearing it ends the remote and export threads alike.
    /// </summary>
    private volatile bool _writerRunning;
    private string _offlinePath = string.Empty;
    private HttpClient? _exportClient;
    private Thread? _exportWriterThread;
    private string _exportDlqPath = string.Empty;
    /// <summary>
    /// Running totals updated with Interlocked, because only the export thread writes them while
    /// other threads may read them.
    /// </summary>
    private long _exportSent;
    private long _exportFailed;
    private long _exportDlq;

    public override string ModuleName => "HistorianClientModule";
    public override string DisplayName => "Historian Client Module";
    public override IReadOnlyList<string> Dependencies => new[] { "EventDispatcher", "TagsModule" };

    /// <summary>
    /// ParseRuntimeConfig forces any mode other than "remote" to "local", so this is false only for
    /// an explicit remote setting.
    /// </summary>
    public bool IsLocalMode => string.Equals(_runtimeConfig.Mode, "local", StringComparison.OrdinalIgnoreCase);

    public override bool Initialize(JsonObject? config = null)
    {
        _runtimeConfig = ParseRuntimeConfig(config);

        // Tags come from the engine's TagsModule; if it is absent, _tagManager stays null and
        // SubscribeTags records nothing.
        TagsModule? tagsModule = ExecutionEngine.ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule") as TagsModule;
        _tagManager = tagsModule?.TagManager;

        if (IsLocalMode)
        {
            // A deep clone is used so the storagePath written by PrepareLocalSqlitePath does not
            // alter the caller's config object.
            var localConfig = (config?.DeepClone() as JsonObject) ?? new JsonObject();
            PrepareLocalSqlitePath(localConfig);
            _localManager.Initialize(localConfig);
            _localManager.LoadTagConfigurations();
        }
        else
        {
            ConfigureHttpClient();
            ConfigureOfflinePath();
            // Samples spilled by an earlier Stop are queued now, ahead of any new tag changes, and
            // sent once Start launches the writer.
            LoadOfflineQueue();
        }

        ConfigureExport();

        // Subscribing last means tag callbacks only arrive after the clients, paths and queues
        // they use are set up; samples queue until Start runs the writers.
        SubscribeTags(config);
        SetStatus(IsLocalMode ? "Initialized (local SQLite)" : "Initialized (remote service)");
        RaiseInitialized();
        return true;
    }

    public override bool Start()
    {
        if (IsLocalMode)
        {
            _localManager.Start();
        }
        else
        {
            // Both writer threads are background threads, so they do not keep the process alive if
            // Stop is never called.
            _writerRunning = true;
            _remoteWriterThread = new Thread(RemoteWriterLoop)
            {
                IsBackground = true,
                Name = "HistorianRemoteWriter"
            };
            _remoteWriterThread.Start();
        }

        if (_runtimeConfig.Export.Enabled)
        {
            // The export thread reuses _writerRunning, so it runs in both local and remote modes.
            _writerRunning = true;
            _exportWriterThread = new Thread(ExportWriterLoop)
            {
                IsBackground = true,
                Name = "HistorianExportWriter"
            };
            _exportWriterThread.Start();
        }

        SetRunning(true);
        return true;
    }

    public override void Stop()
    {
        if (IsLocalMode)
        {
            _localManager.Stop();
        }
        else
        {
            // The wake signal cuts the writer's wait short so it sees the cleared flag; the join
            // waits at most five seconds before leftovers are persisted.
            _writerRunning = false;
            _writerWake.Set();
            _remoteWriterThread?.Join(TimeSpan.FromSeconds(5));
            _remoteWriterThread = null;
            // Whatever the writer did not post is written to the offline file for LoadOfflineQueue
            // to restore.
            FlushQueueToDisk();
        }

        _writerRunning = false;
        _exportWake.Set();
        _exportWriterThread?.Join(TimeSpan.FromSeconds(5));
        _exportWriterThread = null;
        // Export samples still queued are never posted; they go straight to the dead-letter file.
        FlushExportDlq();

        SetRunning(false);
    }

    public override void Shutdown()
    {
        // Stop runs first so the writer threads are finished with the HTTP clients before they are
        // disposed.
        Stop();
        _httpClient?.Dispose();
        _httpClient = null;
        _exportClient?.Dispose();
        _exportClient = null;
    }

    public IReadOnlyList<(DateTime TimestampUtc, object? Value, int Quality)> QueryTagValues(
        string tagName,
        long startTimeMs,
        long endTimeMs,
        int maxRows = 0)
    {
        if (IsLocalMode)
        {
            return _localManager.QueryTagValues(tagName, startTimeMs, endTimeMs, maxRows);
        }

        // In remote mode the client exists after Initialize; before that a query yields an empty
        // list.
        if (_httpClient == null)
        {
            return Array.Empty<(DateTime, object?, int)>();
        }

        // Times are Unix milliseconds; the tag name is URL-escaped, and maxRows is passed through
        // as given, 0 included.
        string relative = $"api/v1/historian/query?tagName={Uri.EscapeDataString(tagName)}&startTimeMs={startTimeMs}&endTimeMs={endTimeMs}&maxRows={maxRows}";
        try
        {
            // The request is made synchronously, so the calling thread blocks for up to the client
            // timeout.
            HttpResponseMessage response = _httpClient.GetAsync(relative).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<(DateTime, object?, int)>();
            }

            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var dto = JsonSerializer.Deserialize<HistorianQueryResponseDto>(json, _jsonOptions);
            // Any failure (no client, non-success status, missing points or an exception) returns
            // an empty list, so callers cannot tell failure from no data.
            if (dto?.Points == null)
            {
                return Array.Empty<(DateTime, object?, int)>();
            }

            var points = new List<(DateTime TimestampUtc, object? Value, int Quality)>(dto.Points.Count);
            foreach (HistorianPointDto point in dto.Points)
            {
                // Point timestamps are Unix milliseconds, e.g. 0 becomes 1970-01-01 00:00:00 UTC.
                var ts = DateTimeOffset.FromUnixTimeMilliseconds(point.TimestampMs).UtcDateTime;
                points.Add((ts, point.Value, point.Quality));
            }

            return points;
        }
        catch
        {
            return Array.Empty<(DateTime, object?, int)>();
        }
    }

    private void OnTagChanged(string tagName, object? value, TagQuality quality)
    {
        if (IsLocalMode)
        {
            _localManager.RecordTagValue(tagName, value, (int)quality);
        }

        // The timestamp is taken when the callback runs, not from the tag's source; the id is a
        // new GUID in 32-digit form without dashes.
        var dto = new HistorianSampleDto(
            tagName,
            value,
            (int)quality,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            "runtime",
            Guid.NewGuid().ToString("N"));

        // In local mode the sample was already stored above, so only export, if enabled, receives
        // this sample.
        if (!IsLocalMode)
        {
            _remoteQueue.Enqueue(dto);
            _writerWake.Set();
        }

        if (_runtimeConfig.Export.Enabled)
        {
            _exportQueue.Enqueue(dto);
            _exportWake.Set();
        }
    }

    private void SubscribeTags(JsonObject? config)
    {
        if (_tagManager == null)
        {
            return;
        }

        _subscribedTags.Clear();
        HashSet<string> enabledTags = GetEnabledTags(config);
        IReadOnlyList<string> tagNames = _tagManager.GetTagNames();

        // An absent or empty "tags" list, or one with every row disabled, means every tag the
        // manager knows is historized.
        if (enabledTags.Count == 0)
        {
            enabledTags.UnionWith(tagNames);
        }

        foreach (string tagName in enabledTags)
        {
            // Configured names unknown to the tag manager are skipped, and the set check stops a
            // second subscription.
            if (!tagNames.Contains(tagName) || _subscribedTags.Contains(tagName))
            {
                continue;
            }

            _tagManager.Subscribe(tagName, OnTagChanged);
            _subscribedTags.Add(tagName);
        }
    }

    private static HashSet<string> GetEnabledTags(JsonObject? config)
    {
        HashSet<string> enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without a "tags" array the empty set makes SubscribeTags fall back to all tags.
        if (config?["tags"] is not JsonArray rows)
        {
            return enabled;
        }

        foreach (JsonNode? row in rows)
        {
            if (row is not JsonObject obj)
            {
                continue;
            }

            string? name = obj["tagName"]?.GetValue<string>();
            // A row with no "enabled" key counts as enabled; rows with a blank or missing tagName
            // are ignored.
            bool isEnabled = obj["enabled"]?.GetValue<bool>() ?? true;
            if (!string.IsNullOrWhiteSpace(name) && isEnabled)
            {
                enabled.Add(name);
            }
        }

        return enabled;
    }

    private HistorianRuntimeConfig ParseRuntimeConfig(JsonObject? config)
    {
        HistorianRuntimeConfig runtime = new HistorianRuntimeConfig();
        // With no config every setting keeps the defaults of HistorianRuntimeConfig.
        if (config == null)
        {
            return runtime;
        }

        runtime.Mode = config["mode"]?.GetValue<string>() ?? "local";

        JsonObject? remoteNode = config["remoteService"] as JsonObject;
        if (remoteNode != null)
        {
            // Each setting falls back to the default already on the object when its key is absent,
            // so partial config blocks are allowed.
            runtime.RemoteService.BaseUrl = remoteNode["baseUrl"]?.GetValue<string>() ?? runtime.RemoteService.BaseUrl;
            runtime.RemoteService.ApiKey = remoteNode["apiKey"]?.GetValue<string>() ?? runtime.RemoteService.ApiKey;
            runtime.RemoteService.TimeoutMs = remoteNode["timeoutMs"]?.GetValue<int>() ?? runtime.RemoteService.TimeoutMs;
            runtime.RemoteService.BatchSize = remoteNode["batchSize"]?.GetValue<int>() ?? runtime.RemoteService.BatchSize;
            runtime.RemoteService.FlushIntervalMs = remoteNode["flushIntervalMs"]?.GetValue<int>() ?? runtime.RemoteService.FlushIntervalMs;

            JsonObject? retryNode = remoteNode["retry"] as JsonObject;
            if (retryNode != null)
            {
                runtime.RemoteService.Retry.MaxAttempts = retryNode["maxAttempts"]?.GetValue<int>() ?? runtime.RemoteService.Retry.MaxAttempts;
                runtime.RemoteService.Retry.BaseDelayMs = retryNode["baseDelayMs"]?.GetValue<int>() ?? runtime.RemoteService.Retry.BaseDelayMs;
                runtime.RemoteService.Retry.MaxDelayMs = retryNode["maxDelayMs"]?.GetValue<int>() ?? runtime.RemoteService.Retry.MaxDelayMs;
                runtime.RemoteService.Retry.Jitter = retryNode["jitter"]?.GetValue<bool>() ?? runtime.RemoteService.Retry.Jitter;
            }

            JsonObject? bufferNode = remoteNode["offlineBuffer"] as JsonObject;
            if (bufferNode != null)
            {
                runtime.RemoteService.OfflineBuffer.Path = bufferNode["path"]?.GetValue<string>() ?? runtime.RemoteService.OfflineBuffer.Path;
                // The key is "maxMB"; FlushQueueToDisk treats values below 1 as 1 MB.
                runtime.RemoteService.OfflineBuffer.MaxMb = bufferNode["maxMB"]?.GetValue<int>() ?? runtime.RemoteService.OfflineBuffer.MaxMb;
            }
        }

        JsonObject? exportNode = config["export"] as JsonObject;
        if (exportNode != null)
        {
            runtime.Export.Enabled = exportNode["enabled"]?.GetValue<bool>() ?? runtime.Export.Enabled;
            runtime.Export.TargetUrl = exportNode["targetUrl"]?.GetValue<string>() ?? runtime.Export.TargetUrl;
            runtime.Export.Format = exportNode["format"]?.GetValue<string>() ?? runtime.Export.Format;
            runtime.Export.BatchSize = exportNode["batchSize"]?.GetValue<int>() ?? runtime.Export.BatchSize;
            runtime.Export.FlushIntervalMs = exportNode["flushIntervalMs"]?.GetValue<int>() ?? runtime.Export.FlushIntervalMs;
            runtime.Export.DeadLetterPath = exportNode["deadLetterPath"]?.GetValue<string>() ?? runtime.Export.DeadLetterPath;

            JsonObject? authNode = exportNode["auth"] as JsonObject;
            if (authNode != null)
            {
                runtime.Export.Auth.Type = authNode["type"]?.GetValue<string>() ?? runtime.Export.Auth.Type;
                runtime.Export.Auth.HeaderName = authNode["headerName"]?.GetValue<string>() ?? runtime.Export.Auth.HeaderName;
                runtime.Export.Auth.Token = authNode["token"]?.GetValue<string>() ?? runtime.Export.Auth.Token;
            }

            JsonObject? retryNode = exportNode["retry"] as JsonObject;
            if (retryNode != null)
            {
                runtime.Export.Retry.MaxAttempts = retryNode["maxAttempts"]?.GetValue<int>() ?? runtime.Export.Retry.MaxAttempts;
                runtime.Export.Retry.BaseDelayMs = retryNode["baseDelayMs"]?.GetValue<int>() ?? runtime.Export.Retry.BaseDelayMs;
                runtime.Export.Retry.MaxDelayMs = retryNode["maxDelayMs"]?.GetValue<int>() ?? runtime.Export.Retry.MaxDelayMs;
                runtime.Export.Retry.Jitter = retryNode["jitter"]?.GetValue<bool>() ?? runtime.Export.Retry.Jitter;
            }
        }

        // Normalizes the mode: e.g. "Remote" is kept, while "cloud" or a missing value becomes
        // "local".
        if (!string.Equals(runtime.Mode, "remote", StringComparison.OrdinalIgnoreCase))
        {
            runtime.Mode = "local";
        }

        return runtime;
    }

    private void PrepareLocalSqlitePath(JsonObject config)
    {
        string? projectPath = null;
        try
        {
            // If reading the engine's project path throws, the config's "projectPath" is used
            // instead.
            projectPath = ExecutionEngine.ExecutionEngine.Instance.ProjectPath;
        }
        catch
        {
            projectPath = config["projectPath"]?.GetValue<string>();
        }

        // With no project path the configured storagePath, if any, is left untouched.
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return;
        }

        string databaseFolder = Path.Combine(projectPath, "database");
        Directory.CreateDirectory(databaseFolder);
        // Overwrites any storagePath in config with <project>/database/historian.db, creating the
        // folder first.
        config["storagePath"] = Path.Combine(databaseFolder, "historian.db");
    }

    private void ConfigureHttpClient()
    {
        _httpClient?.Dispose();
        // The timeout has a 1000 ms floor: a timeoutMs of 300 becomes one second.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(NormalizeBaseUrl(_runtimeConfig.RemoteService.BaseUrl)),
            Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, _runtimeConfig.RemoteService.TimeoutMs))
        };

        // The API key is sent as a Bearer token only when set; otherwise requests carry no
        // Authorization header.
        if (!string.IsNullOrWhiteSpace(_runtimeConfig.RemoteService.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _runtimeConfig.RemoteService.ApiKey);
        }
    }

    private static string NormalizeBaseUrl(string baseUrl)
    {
        string trimmed = string.IsNullOrWhiteSpace(baseUrl) ? "http://localhost:8090/" : baseUrl.Trim();
        return trimmed.EndsWith('/') ? trimmed : trimmed + "/";
    }

    private void ConfigureOfflinePath()
    {
        string configured = _runtimeConfig.RemoteService.OfflineBuffer.Path;
        if (Path.IsPathRooted(configured))
        {
            _offlinePath = configured;
        }
        else
        {
            // Relative paths resolve against the application's base directory, with forward
            // slashes converted for the platform.
            _offlinePath = Path.Combine(AppContext.BaseDirectory, configured.Replace('/', Path.DirectorySeparatorChar));
        }

        string? folder = Path.GetDirectoryName(_offlinePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }
    }

    private void LoadOfflineQueue()
    {
        if (string.IsNullOrWhiteSpace(_offlinePath) || !File.Exists(_offlinePath))
        {
            return;
        }

        // Lines that fail to parse are skipped, so one corrupt line does not block the rest.
        foreach (string line in File.ReadLines(_offlinePath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                HistorianSampleDto? sample = JsonSerializer.Deserialize<HistorianSampleDto>(line, _jsonOptions);
                if (sample != null)
                {
                    _remoteQueue.Enqueue(sample);
                }
            }
            catch
            {
            }
        }

        // The file is deleted after loading, because the restored samples now live only in the
        // queue until sent or spilled again.
        File.Delete(_offlinePath);
    }

    private void FlushQueueToDisk()
    {
        if (string.IsNullOrWhiteSpace(_offlinePath) || _remoteQueue.IsEmpty)
        {
            return;
        }

        // Example: maxMB 2 gives 2 × 1024 × 1024 = 2,097,152 bytes; values of 0 or less give 1 MB.
        long maxBytes = Math.Max(1, _runtimeConfig.RemoteService.OfflineBuffer.MaxMb) * 1024L * 1024L;
        // Append mode keeps any existing file content, which counts against the same limit.
        using var stream = new FileStream(_offlinePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        using var writer = new StreamWriter(stream, Encoding.UTF8);

        while (_remoteQueue.TryDequeue(out HistorianSampleDto? sample))
        {
            string line = JsonSerializer.Serialize(sample);
            int lineBytes = Encoding.UTF8.GetByteCount(line + Environment.NewLine);
            // Writing stops at the first sample that would exceed the limit; that sample and
            // everything still queued are discarded. The writer is flushed first, so stream.Length
            // counts every line written so far.
            writer.Flush();
            if (stream.Length + lineBytes > maxBytes)
            {
                break;
            }

            writer.WriteLine(line);
        }
    }

    private void RemoteWriterLoop()
    {
        while (_writerRunning)
        {
            // Waits at most the flush interval (minimum 250 ms) or until a new sample signals, so
            // batches form by time or on demand.
            _writerWake.WaitOne(Math.Max(250, _runtimeConfig.RemoteService.FlushIntervalMs));

            if (_remoteQueue.IsEmpty)
            {
                continue;
            }

            List<HistorianSampleDto> batch = DequeueBatch(Math.Max(1, _runtimeConfig.RemoteService.BatchSize));
            if (batch.Count == 0)
            {
                continue;
            }

            // After all retries fail the batch is re-queued behind any samples added meanwhile, so
            // send order can change, and the loop pauses for the first-attempt delay.
            if (!TryPostBatch(batch))
            {
                foreach (HistorianSampleDto sample in batch)
                {
                    _remoteQueue.Enqueue(sample);
                }

                Thread.Sleep(ComputeRetryDelay(1));
            }
        }
    }

    private List<HistorianSampleDto> DequeueBatch(int max)
    {
        List<HistorianSampleDto> batch = new List<HistorianSampleDto>(max);
        // Stops at max items or when the queue empties, so a batch may be smaller than the batch
        // size.
        while (batch.Count < max && _remoteQueue.TryDequeue(out HistorianSampleDto? item))
        {
            batch.Add(item);
        }

        return batch;
    }

    private bool TryPostBatch(List<HistorianSampleDto> batch)
    {
        if (_httpClient == null)
        {
            return false;
        }

        string payload = JsonSerializer.Serialize(new HistorianIngestBatchDto(batch));
        // At least one attempt is made even if MaxAttempts is 0 or negative; every failed attempt,
        // the last included, is followed by a sleep.
        for (int attempt = 1; attempt <= Math.Max(1, _runtimeConfig.RemoteService.Retry.MaxAttempts); attempt++)
        {
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/v1/historian/ingest/batch");
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = _httpClient.Send(request);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch
            {
            }

            Thread.Sleep(ComputeRetryDelay(attempt));
        }

        return false;
    }

    private int ComputeRetryDelay(int attempt)
    {
        RetryPolicyConfig retry = _runtimeConfig.RemoteService.Retry;
        int baseDelay = Math.Max(1, retry.BaseDelayMs);
        int maxDelay = Math.Max(baseDelay, retry.MaxDelayMs);
        int raw = Math.Min(10, attempt - 1);
        // Exponential backoff capped at maxDelay; e.g. base 500 and max 10000 give 500, 1000,
        // 2000, 4000, 8000, then 10000 for attempts 1 to 6. The exponent stops at 10, a ×1024
        // multiplier.
        int delay = Math.Min(maxDelay, baseDelay * (1 << raw));

        if (retry.Jitter)
        {
            // Jitter picks uniformly from base up to the computed delay inclusive; e.g. attempt 3
            // with base 500 gives 500 to 2000 ms.
            delay = _random.Next(baseDelay, delay + 1);
        }

        return delay;
    }

    /// <summary>
    /// Same backoff as the overload above, but for a given policy; the export path passes its own
    /// retry settings.
    /// </summary>
    private int ComputeRetryDelay(int attempt, RetryPolicyConfig retry)
    {
        int baseDelay = Math.Max(1, retry.BaseDelayMs);
        int maxDelay = Math.Max(baseDelay, retry.MaxDelayMs);
        int raw = Math.Min(10, attempt - 1);
        int delay = Math.Min(maxDelay, baseDelay * (1 << raw));

        if (retry.Jitter)
        {
            delay = _random.Next(baseDelay, delay + 1);
        }

        return delay;
    }

    private void ConfigureExport()
    {
        // Without a target URL no export client is built and TryExportBatch returns false, so
        // every batch is dead-lettered.
        if (!_runtimeConfig.Export.Enabled || string.IsNullOrWhiteSpace(_runtimeConfig.Export.TargetUrl))
        {
            return;
        }

        _exportClient?.Dispose();
        _exportClient = new HttpClient
        {
            BaseAddress = new Uri(NormalizeBaseUrl(_runtimeConfig.Export.TargetUrl)),
            Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, _runtimeConfig.RemoteService.TimeoutMs))
        };

        if (string.Equals(_runtimeConfig.Export.Auth.Type, "bearer", StringComparison.OrdinalIgnoreCase))
        {
            _exportClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _runtimeConfig.Export.Auth.Token);
        }
        else if (string.Equals(_runtimeConfig.Export.Auth.Type, "header", StringComparison.OrdinalIgnoreCase) &&
                 !string.IsNullOrWhiteSpace(_runtimeConfig.Export.Auth.HeaderName))
        {
            // Removing first ensures the header holds only the configured token rather than an
            // extra value.
            _exportClient.DefaultRequestHeaders.Remove(_runtimeConfig.Export.Auth.HeaderName);
            _exportClient.DefaultRequestHeaders.Add(_runtimeConfig.Export.Auth.HeaderName, _runtimeConfig.Export.Auth.Token);
        }

        // The dead-letter path resolves like the offline path: rooted paths as given, others under
        // the application's base directory.
        _exportDlqPath = Path.IsPathRooted(_runtimeConfig.Export.DeadLetterPath)
            ? _runtimeConfig.Export.DeadLetterPath
            : Path.Combine(AppContext.BaseDirectory, _runtimeConfig.Export.DeadLetterPath.Replace('/', Path.DirectorySeparatorChar));

        string? dlqFolder = Path.GetDirectoryName(_exportDlqPath);
        if (!string.IsNullOrWhiteSpace(dlqFolder))
        {
            Directory.CreateDirectory(dlqFolder);
        }
    }

    private void ExportWriterLoop()
    {
        while (_writerRunning)
        {
            // Waits at most the export flush interval (minimum 250 ms) or until OnTagChanged
            // signals.
            _exportWake.WaitOne(Math.Max(250, _runtimeConfig.Export.FlushIntervalMs));

            if (_exportQueue.IsEmpty)
            {
                continue;
            }

            List<HistorianSampleDto> batch = DequeueExportBatch(Math.Max(1, _runtimeConfig.Export.BatchSize));
            if (batch.Count == 0)
            {
                continue;
            }

            if (!TryExportBatch(batch))
            {
                // TryExportBatch has already written the batch to the dead-letter file, so it is
                // counted as failed and not queued again.
                Interlocked.Add(ref _exportFailed, batch.Count);

                Thread.Sleep(ComputeRetryDelay(1, _runtimeConfig.Export.Retry));
            }
        }
    }

    private List<HistorianSampleDto> DequeueExportBatch(int max)
    {
        List<HistorianSampleDto> batch = new List<HistorianSampleDto>(max);
        while (batch.Count < max && _exportQueue.TryDequeue(out HistorianSampleDto? item))
        {
            batch.Add(item);
        }

        return batch;
    }

    private bool TryExportBatch(List<HistorianSampleDto> batch)
    {
        if (_exportClient == null)
        {
            return false;
        }

        string payload = JsonSerializer.Serialize(new HistorianIngestBatchDto(batch));
        int maxAttempts = Math.Max(1, _runtimeConfig.Export.Retry.MaxAttempts);
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, string.Empty);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = _exportClient.Send(request);
                if (response.IsSuccessStatusCode)
                {
                    Interlocked.Add(ref _exportSent, batch.Count);
                    System.Diagnostics.Trace.WriteLine($"[HistorianClient] Export sent batch: {batch.Count} samples");
                    return true;
                }
            }
            catch
            {
            }

            // Backoff uses the export retry policy; like the remote path, the last failed attempt
            // also sleeps.
            Thread.Sleep(ComputeRetryDelay(attempt, _runtimeConfig.Export.Retry));
        }

        // After every attempt fails, each sample is appended to the dead-letter file one line at a
        // time.
        foreach (HistorianSampleDto sample in batch)
        {
            WriteExportDlq(sample);
        }

        System.Diagnostics.Trace.WriteLine($"[HistorianClient] Export failed batch -> DLQ: {batch.Count} samples");
        return false;
    }

    private void WriteExportDlq(HistorianSampleDto sample)
    {
        // Without a dead-letter path the sample is dropped and not counted.
        if (string.IsNullOrWhiteSpace(_exportDlqPath))
        {
            return;
        }

        try
        {
            // Each sample is one JSON line; the counter rises only when the append succeeds, and
            // write errors drop the sample silently.
            File.AppendAllText(_exportDlqPath, JsonSerializer.Serialize(sample) + Environment.NewLine, Encoding.UTF8);
            Interlocked.Increment(ref _exportDlq);
        }
        catch
        {
        }
    }

    private void FlushExportDlq()
    {
        // Runs from Stop after the export thread is told to end, dead-lettering samples that were
        // never sent.
        while (_exportQueue.TryDequeue(out HistorianSampleDto? sample))
        {
            WriteExportDlq(sample);
        }
    }
}
