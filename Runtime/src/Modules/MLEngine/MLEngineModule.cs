/*
 * Builds one runner for each enabled model configuration file in the project's models folder,
 * pairing it with the loaded plug-in whose Id matches the configuration's model kind. A
 * ScheduleFired event only marks a model as due. The models run later, when
 * RunTimeSeriesModelsIfDue is called: it reads the input tags, predicts, and writes the outputs
 * back to the tag table. Stop cancels the token that every model received. Shutdown also
 * unsubscribes from the scheduler and disposes the runners.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using ML.SDK.Models;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.Models;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.MLEngine;

/// <summary>
/// Loads model plug-ins and their configurations from the project's models folder and runs each
/// model when a Model schedule naming it has fired.
/// </summary>
public sealed class MLEngineModule : ModuleBase
{
    /// <summary>
    /// Keyed case-insensitively by configuration name, which is what a Model schedule's TargetName
    /// is matched against.
    /// </summary>
    private readonly Dictionary<string, SdkModelRunnerAdapter> _runners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serves as a concurrent set of due model names; only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _due = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource _cts = new CancellationTokenSource();
    private ScheduleManager? _scheduleManager;

    public override string ModuleName => "MLEngine";
    public override string DisplayName => "ML Engine";
    public override IReadOnlyList<string> Dependencies => new[] { "TagsModule", "SchedulerModule" };

    public override bool Initialize(JsonObject? config = null)
    {
        // Initialize can run again on the same instance. The earlier runners are disposed and the
        // due set is cleared first, and a fresh token source replaces the old one.
        DisposeRunners();
        _cts = new CancellationTokenSource();
        var context = new ModelContext(_cts.Token);
        var modelsPath = Path.Combine(ExecutionEngine.ExecutionEngine.Instance.ProjectPath, "models");
        var plugins = ModelLoader.LoadModelsFromDirectory(modelsPath);

        var files = Directory.Exists(modelsPath) ? Directory.GetFiles(modelsPath, "*.json") : Array.Empty<string>();
        // The plug-ins' .deps.json files sit beside the configurations and are not read.
        foreach (var file in files.Where(f => !f.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)).Order())
        {
            var configuration = ModelConfiguration.LoadFromFile(file);
            if (configuration is null || !configuration.Enabled)
                continue;

            // Matches the plug-in Id's invariant-culture text to ModelKindId; for example, an Id
            // of 3 matches a ModelKindId of "3".
            var plugin = plugins.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == configuration.ModelKindId);
            if (plugin is null)
            {
                Trace.WriteLine($"[MLEngine] Model kind '{configuration.ModelKindId}' of '{configuration.Name}' is not loaded; skipped");
                continue;
            }

            // Each configuration gets a new instance of the plug-in's type, so two configurations
            // of one kind keep separate state. The type needs a public parameterless constructor.
            var model = (IModel)Activator.CreateInstance(plugin.GetType())!;
            var parameters = new Dictionary<string, object>();
            foreach (var parameter in configuration.Parameters)
            {
                // Each parameter is set on the model and also collected, so Initialize receives
                // the same set as a dictionary.
                model.SetParameter(parameter.Name, parameter.Value);
                parameters[parameter.Name] = parameter.Value;
            }
            // Blocks until the model's asynchronous Initialize completes. An exception from it
            // propagates out of this module's Initialize.
            model.Initialize(context, parameters).GetAwaiter().GetResult();

            _runners[configuration.Name] = new SdkModelRunnerAdapter(configuration.Name, model,
                configuration.InputMappings, configuration.OutputMappings,
                string.IsNullOrEmpty(configuration.TrainedDataPath) ? null : configuration.TrainedDataPath);
        }

        // The scheduler is initialized before this module because it is a listed dependency.
        // Without it, no model is ever marked due.
        _scheduleManager = (ExecutionEngine.ExecutionEngine.Instance.ModuleManager.GetModule("SchedulerModule") as SchedulerModule)?.ScheduleManager;
        if (_scheduleManager is not null)
            _scheduleManager.ScheduleFired += OnScheduleFired;

        SetStatus($"Loaded {plugins.Count} model kinds, {_runners.Count} models");
        RaiseInitialized();
        return true;
    }

    public override void Stop()
    {
        _cts.Cancel();
        SetRunning(false);
    }

    public override void Shutdown()
    {
        Stop();
        if (_scheduleManager is not null)
            _scheduleManager.ScheduleFired -= OnScheduleFired;
        DisposeRunners();
    }

    /// <summary>
    /// Runs each due model once: its input tags' values as floats, then each output written Good.
    /// </summary>
    public void RunTimeSeriesModelsIfDue(DateTime utcNow)
    {
        var tagManager = (ExecutionEngine.ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule") as TagsModule)?.TagManager;
        if (tagManager is null)
            return;

        // Enumerating a ConcurrentDictionary tolerates the removal below, and a model marked due
        // again during the loop is kept for the next call.
        foreach (var name in _due.Keys)
        {
            _due.TryRemove(name, out _);
            if (!_runners.TryGetValue(name, out var runner))
                continue;

            var inputs = new List<float>();
            try
            {
                // A missing tag gives null, which Convert.ToSingle turns into 0, and true becomes
                // 1. Text such as "abc" throws, and the whole model is skipped for this call.
                foreach (var tagName in runner.InputTagNames)
                    inputs.Add(Convert.ToSingle(tagManager.GetTag(tagName)?.GetValue(), CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                Trace.WriteLine($"[MLEngine] Inputs of '{name}' are not numbers; skipped at {utcNow:O}");
                continue;
            }

            // Each output is written with Good quality. An unknown output tag, or a value that
            // does not convert to its type, makes SetExternalTagValue return false, and that
            // output is passed over.
            foreach (var (tagName, value) in runner.PredictMany(inputs))
                tagManager.SetExternalTagValue(tagName, value, TagQuality.Good);
        }
    }

    private void OnScheduleFired(Schedule schedule)
    {
        // The target type is compared case-insensitively. A Model schedule naming a model that has
        // no runner is ignored.
        if (string.Equals(schedule.TargetType, "Model", StringComparison.OrdinalIgnoreCase)
            && _runners.ContainsKey(schedule.TargetName))
            _due[schedule.TargetName] = true;
    }

    private void DisposeRunners()
    {
        foreach (var runner in _runners.Values)
            runner.Dispose();
        _runners.Clear();
        _due.Clear();
    }

    /// <summary>
    /// What the host hands each model: its log goes to Trace, and the token is cancelled on Stop.
    /// </summary>
    private sealed class ModelContext : IModelContext
    {
        public ModelContext(CancellationToken cancellationToken) => CancellationToken = cancellationToken;

        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Writes in the same bracketed-source format as the modules' own Trace lines.
        /// </summary>
        public void Log(string source, string message, LogLevel level) =>
            Trace.WriteLine($"[{source}] {level}: {message}");
    }
}
