/*
 * Runs a periodic scan cycle. A thread-pool timer calls Tick at a fixed interval, and each tick
 * reads all tags, checks schedules against local time and runs due time-series models against UTC
 * time, all between BeginScanTick and EndScanTick on the tag manager. The interval comes from the
 * "Default" entry in schedules.json and is read only in Initialize, so Initialize must run before
 * Start. An Interlocked flag keeps ticks from overlapping, and tick durations feed the overrun and
 * metrics trace lines.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.MLEngine;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.ScanCycle;

public sealed class ScanCycleCoordinator : ModuleBase
{
    public override string ModuleName => "ScanCycleCoordinator";
    public override string DisplayName => "Scan Cycle Coordinator";
    public override IReadOnlyList<string> Dependencies => new[]
    {
        "TagsModule",
        "SchedulerModule",
        "MLEngine"
    };

    private Timer? _timer;
    /// <summary>
    /// Holds 0 when idle and 1 while a tick runs; it is changed only through Interlocked calls.
    /// </summary>
    private int _inTick;
    private long _tickId;
    private long _tickCount;
    private long _skippedTicks;
    private long _overrunCount;
    private double _maxTickDurationMs;
    private long _lastMetricsLogTickCount;

    /// <summary>
    /// Stays at 100 ms unless a usable Default schedule sets it.
    /// </summary>
    private int _scanIntervalMs = 100;

    public override bool Initialize(JsonObject? config = null)
    {
        ConfigureScanIntervalFromDefaultSchedule();
        SetStatus($"Initialized (scanIntervalMs={_scanIntervalMs})");
        RaiseInitialized();
        return true;
    }

    public override bool Start()
    {
        _tickId = 0;
        _inTick = 0;
        // Disposes any earlier timer so that calling Start again does not leave two timers firing.
        _timer?.Dispose();
        // A due time of 0 runs the first tick at once, and the period is fixed when the timer is
        // created.
        _timer = new Timer(_ => Tick(), null, 0, _scanIntervalMs);
        SetRunning(true);
        return true;
    }

    public override void Stop()
    {
        // Dispose does not wait for a tick that is already running.
        _timer?.Dispose();
        _timer = null;
        SetRunning(false);
    }

    public override void Shutdown() => Stop();

    private void Tick()
    {
        if (!IsRunning) return;
        // Sets the flag to 1 only if it was 0. Callbacks can overlap when a tick runs longer than
        // the period, and those late callbacks are counted as skipped.
        if (Interlocked.CompareExchange(ref _inTick, 1, 0) != 0)
        {
            Interlocked.Increment(ref _skippedTicks);
            return;
        }

        try
        {
            // Runs only inside the guard, so the increment cannot race. Start resets it, but it
            // does not reset _tickCount.
            var tickId = ++_tickId;
            var sw = Stopwatch.StartNew();
            // Both times are taken once per tick: schedules get local time and the ML models get
            // UTC.
            var localTimeWhenTickStarted = DateTime.Now;
            var utcTimeWhenTickStarted = DateTime.UtcNow;

            var executionEngine = ExecutionEngine.ExecutionEngine.Instance;
            var tagsModule = executionEngine.ModuleManager.GetModule("TagsModule") as TagsModule;
            var tagManager = tagsModule?.TagManager;

            tagManager?.BeginScanTick(tickId);
            try
            {
                tagsModule?.TagIOHandler.ReadAllTags();
                var schedulerModule = executionEngine.ModuleManager.GetModule("SchedulerModule") as SchedulerModule;
                schedulerModule?.ScheduleManager.CheckSchedulesOnce(localTimeWhenTickStarted);

                var mlModule = executionEngine.ModuleManager.GetModule("MLEngine") as MLEngineModule;
                mlModule?.RunTimeSeriesModelsIfDue(utcTimeWhenTickStarted);
            }
            finally
            {
                // Runs in finally so that every tick begun is closed, even when reading or
                // scheduling throws.
                tagManager?.EndScanTick();
            }

            sw.Stop();
            var durationMs = sw.Elapsed.TotalMilliseconds;
            // Holds the largest duration since the coordinator was created, since nothing resets
            // it.
            _maxTickDurationMs = Math.Max(_maxTickDurationMs, durationMs);

            Interlocked.Increment(ref _tickCount);

            // Log overrun (tick took longer than the timer interval)
            if (durationMs > _scanIntervalMs)
            {
                Interlocked.Increment(ref _overrunCount);
                Trace.WriteLine($"[ScanCycleCoordinator] Overrun: durationMs={durationMs:F1} intervalMs={_scanIntervalMs} tickId={tickId} skippedTicks={_skippedTicks} overrunCount={_overrunCount}");
            }
            // Also log occasional metrics (not every tick to avoid log spam).
            else if (Interlocked.Read(ref _tickCount) - _lastMetricsLogTickCount >= 100)
            {
                _lastMetricsLogTickCount = Interlocked.Read(ref _tickCount);
                Trace.WriteLine($"[ScanCycleCoordinator] Metrics: tickId={tickId} durationMs={durationMs:F1} maxTickMs={_maxTickDurationMs:F1} intervalMs={_scanIntervalMs} skippedTicks={_skippedTicks} overrunCount={_overrunCount}");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[ScanCycleCoordinator] Tick error: {ex.GetType().Name} - {ex.Message}");
        }
        finally
        {
            // Clears the flag in finally so that an exception cannot block all later ticks.
            Interlocked.Exchange(ref _inTick, 0);
        }
    }

    private void ConfigureScanIntervalFromDefaultSchedule()
    {
        try
        {
            var appBase = AppContext.BaseDirectory;
            var projectRoot = ExecutionEngine.ExecutionEngine.Instance.ProjectPath;
            if (string.IsNullOrWhiteSpace(projectRoot))
            {
                // With no project path set, the search falls back to a data folder under the
                // application base directory.
                projectRoot = Path.Combine(appBase, "data");
            }

            var schedulesPath = Path.Combine(projectRoot, "schedules.json");
            if (!File.Exists(schedulesPath))
            {
                // Try json subfolder
                var alt = Path.Combine(projectRoot, "json", "schedules.json");
                if (File.Exists(alt))
                {
                    schedulesPath = alt;
                }
                else
                {
                    return;
                }
            }

            var json = File.ReadAllText(schedulesPath);
            if (string.IsNullOrWhiteSpace(json)) return;

            var root = JsonNode.Parse(json) as JsonObject;
            var schedulesArray = root?["schedules"] as JsonArray;
            if (schedulesArray == null) return;

            foreach (var node in schedulesArray)
            {
                // Only the first entry named Default is used, because each path after the name
                // check returns.
                if (node is not JsonObject obj) continue;

                var name = obj["name"]?.GetValue<string>() ?? "";
                if (!string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                    continue;

                // An empty, "System" or "None" target type is accepted; any other value keeps the
                // default interval.
                var targetType = obj["targetType"]?.GetValue<string>() ?? "";
                if (!string.IsNullOrWhiteSpace(targetType)
                    && !string.Equals(targetType, "System", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(targetType, "None", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Prefer high-resolution interval in milliseconds when available.
                var intervalMs = obj["intervalMilliseconds"]?.GetValue<int>() ?? 0;
                if (intervalMs > 0)
                {
                    // Clamps to 10–60000 ms, so 5 becomes 10 and 120000 becomes 60000.
                    _scanIntervalMs = Math.Max(10, Math.Min(intervalMs, 60000));
                    return;
                }

                // Fallback to seconds-based interval for backwards compatibility.
                var intervalSeconds = obj["intervalSeconds"]?.GetValue<int>() ?? 0;
                if (intervalSeconds > 0)
                {
                    // For example, 2 seconds gives 2000 ms and 90 seconds gives 60000 ms after the
                    // cap.
                    var computed = Math.Max(10, intervalSeconds * 1000);
                    _scanIntervalMs = Math.Min(computed, 60000);
                }
                return;
            }
        }
        catch (Exception)
        {
            // Fallback to default interval
        }
    }
}
