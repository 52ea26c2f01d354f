using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Runtime.Modules.ApiGateway;
using Runtime.Modules.HistorianClient;
using Runtime.Modules.Messaging;
using Runtime.Modules.MLEngine;
using Runtime.Modules.ScanCycle;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;
using Stubs.Io;

namespace Runtime.Modules.ExecutionEngine;

/// <summary>
/// Process-wide engine: builds the modules for one project folder, configures them from the
/// project's JSON files and runs them until Stop.
/// </summary>
public sealed class ExecutionEngine
{
    public static ExecutionEngine Instance { get; } = new ExecutionEngine();

    public ModuleManager ModuleManager { get; } = new ModuleManager();
    public string ProjectPath { get; private set; } = string.Empty;

    private static readonly Dictionary<string, string> ConfigFiles = new()
    {
        ["TagsModule"] = "tags.json",
        ["SchedulerModule"] = "schedules.json",
        ["ApiGatewayModule"] = "communications.json",
        ["MessagingModule"] = "communications.json",
        ["HistorianClientModule"] = "historian.json",
    };

    /// <summary>
    /// Starts the modules on a project folder; without one, the data folder beside the executable.
    /// </summary>
    public void Start(string? projectPath = null)
    {
        Stop();
        ProjectPath = Path.GetFullPath(string.IsNullOrWhiteSpace(projectPath)
            ? Path.Combine(AppContext.BaseDirectory, "data")
            : projectPath);
        Trace.WriteLine($"[ExecutionEngine] Project: {ProjectPath}");

        var tags = new TagsModule(new IoJsonDevice(ProjectPath));
        var api = new ApiGatewayModule();
        api.SetTagManager(tags.TagManager);
        var messaging = new MessagingModule();
        messaging.SetTagManager(tags.TagManager);
        var historian = new HistorianClientModule();
        Services.Register<IHistorianQuery>(historian);

        foreach (var module in new ModuleBase[] { tags, new SchedulerModule(), new MLEngineModule(), api, messaging, historian, new ScanCycleCoordinator() })
            ModuleManager.RegisterModule(module);

        ModuleManager.InitializeAll(m => ConfigFiles.TryGetValue(m.ModuleName, out var file) ? LoadConfig(file) : null);
        ModuleManager.StartAll();
    }

    public void Stop()
    {
        ModuleManager.StopAll();
        ModuleManager.Clear();
    }

    /// <summary>
    /// Reads a file's root object from the project folder, else from its json subfolder; null when
    /// neither exists.
    /// </summary>
    private JsonObject? LoadConfig(string fileName)
    {
        var path = Path.Combine(ProjectPath, fileName);
        if (!File.Exists(path))
            path = Path.Combine(ProjectPath, "json", fileName);
        if (!File.Exists(path))
            return null;

        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (JsonException ex)
        {
            Trace.WriteLine($"[ExecutionEngine] {fileName}: {ex.Message}");
            return null;
        }
    }
}
