/*
 * Turns the config's schedules array into Schedule objects and loads them into its
 * ScheduleManager, replacing any earlier set. A missing config or array gives zero schedules, and
 * initialization reports success in every case.
 */
using System.Text.Json.Nodes;
using Runtime.Modules.ExecutionEngine;

namespace Runtime.Modules.Scheduler;

/// <summary>
/// Loads schedules.json into its ScheduleManager; the scan cycle checks them each tick.
/// </summary>
public sealed class SchedulerModule : ModuleBase
{
    public override string ModuleName => "SchedulerModule";
    public override string DisplayName => "Scheduler";

    public ScheduleManager ScheduleManager { get; } = new ScheduleManager();

    public override bool Initialize(JsonObject? config = null)
    {
        // Missing fields default to empty or 0. With both intervals at 0 the interval is zero, so
        // such a schedule fires on every check. The query is lazy and is enumerated inside Load.
        var schedules = (config?["schedules"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(s => new Schedule
            {
                Name = s["name"]?.GetValue<string>() ?? string.Empty,
                TargetType = s["targetType"]?.GetValue<string>() ?? string.Empty,
                TargetName = s["targetName"]?.GetValue<string>() ?? string.Empty,
                IntervalMilliseconds = s["intervalMilliseconds"]?.GetValue<int>() ?? 0,
                IntervalSeconds = s["intervalSeconds"]?.GetValue<int>() ?? 0
            });
        ScheduleManager.Load(schedules);
        SetStatus($"Loaded {ScheduleManager.Schedules.Count} schedules");
        RaiseInitialized();
        return true;
    }
}
