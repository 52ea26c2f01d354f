namespace Runtime.Modules.Scheduler;

/// <summary>
/// One entry of schedules.json.
/// </summary>
public sealed class Schedule
{
    public string Name { get; init; } = string.Empty;
    public string TargetType { get; init; } = string.Empty;
    public string TargetName { get; init; } = string.Empty;
    public int IntervalMilliseconds { get; init; }
    public int IntervalSeconds { get; init; }

    public TimeSpan Interval => IntervalMilliseconds > 0
        ? TimeSpan.FromMilliseconds(IntervalMilliseconds)
        : TimeSpan.FromSeconds(IntervalSeconds);
}

/// <summary>
/// Fires the schedules whose interval has passed and tells its listeners which one fired.
/// </summary>
public sealed class ScheduleManager
{
    private readonly List<Schedule> _schedules = new();
    private readonly Dictionary<Schedule, DateTime> _lastFired = new();

    public event Action<Schedule>? ScheduleFired;

    public IReadOnlyList<Schedule> Schedules => _schedules;

    public void Load(IEnumerable<Schedule> schedules)
    {
        _schedules.Clear();
        _lastFired.Clear();
        _schedules.AddRange(schedules);
    }

    /// <summary>
    /// System, None and empty targets never fire; the others fire on their first check and then
    /// each time their interval has passed since they last fired.
    /// </summary>
    public void CheckSchedulesOnce(DateTime localNow)
    {
        foreach (var schedule in _schedules)
        {
            if (string.IsNullOrWhiteSpace(schedule.TargetType)
                || string.Equals(schedule.TargetType, "System", StringComparison.OrdinalIgnoreCase)
                || string.Equals(schedule.TargetType, "None", StringComparison.OrdinalIgnoreCase))
                continue;

            if (_lastFired.TryGetValue(schedule, out var last) && localNow - last < schedule.Interval)
                continue;

            _lastFired[schedule] = localNow;
            ScheduleFired?.Invoke(schedule);
        }
    }
}
