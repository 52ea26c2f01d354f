/*
 * Builds a project from the sample data copied next to the test binary, starts the engine and
 * checks that every module comes up. It also checks that messaging reports itself disabled, that
 * one model is loaded, and that the sample's prediction reaches the Predicted tag through
 * scheduled scans.
 */
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;

namespace Runtime.Tests;

[Collection("Engine")]
public class EngineTests
{
    [Fact]
    public void SampleProjectStartsEveryModule()
    {
        using var project = new TempProject();
        var sample = Path.Combine(AppContext.BaseDirectory, "data");
        foreach (var file in new[] { "tags.json", "io.json", "schedules.json", "historian.json", "models/Example.json" })
            project.Write(file, File.ReadAllText(Path.Combine(sample, file)));
        // The sample's REST port is swapped for a free one so the test does not depend on 8080
        // being unused.
        project.Write("communications.json", File.ReadAllText(Path.Combine(sample, "communications.json"))
            .Replace("localhost:8080", $"localhost:{TempProject.FreePort()}"));
        // The model DLL must sit in the project's models folder for MLEngine to find the Example
        // model kind.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ML.Models.Example.dll"), Path.Combine(project.Path, "models", "ML.Models.Example.dll"));
        project.Start();

        var manager = ExecutionEngine.Instance.ModuleManager;
        foreach (var name in new[] { "TagsModule", "SchedulerModule", "MLEngine", "ApiGatewayModule", "HistorianClientModule", "ScanCycleCoordinator" })
            Assert.True(manager.GetModule(name)!.IsRunning, name);
        Assert.Equal("Messaging manager disabled", manager.GetModule("MessagingModule")!.Status);
        Assert.Equal("Loaded 1 model kinds, 1 models", manager.GetModule("MLEngine")!.Status);
        var tags = ((TagsModule)manager.GetModule("TagsModule")!).TagManager;
        // The value arrives only after scan cycles run, so it is polled instead of read once.
        TempProject.WaitUntil(() => Equals(tags.GetTag("Predicted")!.GetValue(), 44.0));
    }
}
