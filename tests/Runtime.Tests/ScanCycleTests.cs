/*
 * Runs scan cycles end to end, from an io.json input through a model to an output tag. It checks
 * how the scan interval is derived from the Default schedule, and drives ScheduleManager directly
 * with explicit times to check when schedules fire.
 */
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;

namespace Runtime.Tests;

[Collection("Engine")]
public class ScanCycleTests
{
    private static object? TagValue(string name) =>
        (ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule") as TagsModule)!.TagManager.GetTag(name)!.GetValue();

    [Fact]
    public void ModelOutputFollowsTheInputEachScan()
    {
        // In reads AI0 from io.json, and the Example model runs every 10 ms with gain 2 and offset
        // 1, so Out = 2 × 3 + 1 = 7.0. The Unknown model's kind 99 has no matching DLL, and the
        // run still proceeds.
        using var project = new TempProject()
            .Write("tags.json", """{"tags":[{"name":"In","address":"AI0"},{"name":"Out"}]}""")
            .Write("io.json", """{"AI0": 3}""")
            .Write("schedules.json", """{"schedules":[{"name":"Default","targetType":"System","intervalMilliseconds":20},{"name":"Run","targetType":"Model","targetName":"Example","intervalMilliseconds":10}]}""")
            .Write("models/Example.json", """
                {"name":"Example","modelKindId":"1",
                 "inputMappings":[{"inputName":"x","dataSourceName":"In"}],
                 "outputMappings":[{"outputName":"y","dataSourceName":"Out"}],
                 "parameters":[{"name":"gain","type":"double","value":"2","description":""},{"name":"offset","type":"double","value":"1","description":""}]}
                """)
            .Write("models/Unknown.json", """{"name":"Unknown","modelKindId":"99"}""");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ML.Models.Example.dll"), Path.Combine(project.Path, "models", "ML.Models.Example.dll"));
        project.Start();

        TempProject.WaitUntil(() => Equals(TagValue("Out"), 7.0));
        // The file is reread on every input read, so rewriting it gives 2 × 5 + 1 = 11.0.
        File.WriteAllText(Path.Combine(project.Path, "io.json"), """{"AI0": 5}""");
        TempProject.WaitUntil(() => Equals(TagValue("Out"), 11.0));
    }

    /// <summary>
    /// The cases show that 5 ms is raised to 10 and 120000 ms is capped at 60000. Seconds are used
    /// when no milliseconds are given, and milliseconds win when both are. A Default schedule
    /// targeting Model falls back to 100 ms.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"Default","targetType":"System","intervalMilliseconds":5}""", 10)]
    [InlineData("""{"name":"Default","targetType":"None","intervalMilliseconds":120000}""", 60000)]
    [InlineData("""{"name":"Default","intervalSeconds":2}""", 2000)]
    [InlineData("""{"name":"Default","intervalMilliseconds":250,"intervalSeconds":2}""", 250)]
    [InlineData("""{"name":"Default","targetType":"Model","intervalMilliseconds":250}""", 100)]
    public void ScanIntervalComesFromTheDefaultSchedule(string schedule, int expectedMs)
    {
        // The file is placed under json/, so schedules are also found in that subfolder.
        using var project = new TempProject().Write("json/schedules.json", $$"""{"schedules":[{{schedule}}]}""").Start();

        var status = ExecutionEngine.Instance.ModuleManager.GetModule("ScanCycleCoordinator")!.Status;
        Assert.Equal($"Initialized (scanIntervalMs={expectedMs})", status);
    }

    [Fact]
    public void ScheduleFiresFirstThenEachInterval()
    {
        var manager = new ScheduleManager();
        manager.Load(new[]
        {
            new Schedule { Name = "Model", TargetType = "Model", TargetName = "M", IntervalSeconds = 1 },
            new Schedule { Name = "System", TargetType = "System", IntervalSeconds = 1 },
            new Schedule { Name = "None", TargetType = "None", IntervalSeconds = 1 },
            new Schedule { Name = "Empty", IntervalSeconds = 1 }
        });
        var fired = new List<string>();
        manager.ScheduleFired += s => fired.Add(s.Name);
        var start = new DateTime(2026, 1, 1, 8, 0, 0);

        // Only the Model schedule fires: once on the first check, not at 900 ms, and again at a
        // full second. System, None and untargeted schedules never raise ScheduleFired.
        manager.CheckSchedulesOnce(start);
        manager.CheckSchedulesOnce(start.AddMilliseconds(900));
        manager.CheckSchedulesOnce(start.AddSeconds(1));

        Assert.Equal(new[] { "Model", "Model" }, fired);
    }
}
