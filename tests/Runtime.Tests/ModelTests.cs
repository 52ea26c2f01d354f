/*
 * Tests model configuration files, the DLL loader, the adapter that maps tag values to SDK model
 * inputs and outputs, and parameter setting. None of these tests start the engine.
 */
using ML.Models.Base;
using ML.SDK.Models;
using Runtime.Modules.Models;

namespace Runtime.Tests;

public class ModelTests
{
    /// <summary>
    /// It records the last inputs it received and returns whatever its Predict delegate gives, so
    /// adapter mapping can be checked without a real model.
    /// </summary>
    private sealed class RecordingModel : BaseModel
    {
        public Func<IReadOnlyDictionary<string, object>, object> Predict { get; init; } = _ => 0;
        public IReadOnlyDictionary<string, object>? LastInputs { get; private set; }

        public RecordingModel() =>
            _parameters.Add(new Parameter { Name = "gain", Type = "double", Value = "1", Description = "" });

        public override Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputValues, string? savedModelPath = null)
        {
            LastInputs = inputValues;
            return Task.FromResult(Predict(inputValues));
        }

        public override Task Train() => Task.CompletedTask;
    }

    private static InputMapping In(string input, string tag) => new() { InputName = input, DataSourceName = tag };
    private static OutputMapping Out(string output, string tag) => new() { OutputName = output, DataSourceName = tag };

    [Fact]
    public void ConfigurationRoundTripsThroughAFile()
    {
        using var project = new TempProject();
        var path = Path.Combine(project.Path, "cfg", "A.json");
        // The cfg folder does not exist yet, so the round trip also needs SaveToFile to create it.
        new ModelConfiguration { Name = "A", ModelKindId = "1", InputMappings = { In("x", "Temp") } }.SaveToFile(path);

        var loaded = ModelConfiguration.LoadFromFile(path)!;
        Assert.Equal("A", loaded.Name);
        Assert.Equal("Temp", loaded.InputMappings.Single().DataSourceName);
        // Malformed JSON gives null rather than an exception.
        Assert.Null(ModelConfiguration.FromJson("{ not json"));
    }

    [Fact]
    public void LoaderTakesOnlyPrefixedDlls()
    {
        using var project = new TempProject();
        var models = Path.Combine(project.Path, "models");
        Directory.CreateDirectory(models);
        var dll = Path.Combine(AppContext.BaseDirectory, "ML.Models.Example.dll");
        // The same DLL under another file name is ignored, so the name alone decides what is
        // loaded.
        File.Copy(dll, Path.Combine(models, "Other.Example.dll"));
        Assert.Empty(ModelLoader.LoadModelsFromDirectory(models));

        File.Copy(dll, Path.Combine(models, "ML.Models.Example.dll"));
        Assert.Equal(1, ModelLoader.LoadModelsFromDirectory(models).Single().Id);
        // A missing directory yields an empty result instead of throwing.
        Assert.Empty(ModelLoader.LoadModelsFromDirectory(Path.Combine(project.Path, "missing")));
    }

    [Fact]
    public void AdapterMapsPositionalInputsAndSplitsOutputs()
    {
        var model = new RecordingModel { Predict = i => new Dictionary<string, object> { ["lo"] = 1.5, ["hi"] = 2 } };
        var adapter = new SdkModelRunnerAdapter("m", model, new[] { In("a", "TagA"), In("b", "TagB") },
            new[] { Out("lo", "Low"), Out("hi", "High") });

        // The floats are matched to input mappings by position: 3f to a, 4f to b. The model's
        // dictionary output is split by output name onto tags, so lo goes to Low, hi to High, and
        // the int 2 becomes 2f.
        var result = adapter.PredictMany(new[] { 3f, 4f });

        Assert.Equal(3f, model.LastInputs!["a"]);
        Assert.Equal(4f, model.LastInputs["b"]);
        Assert.Equal(1.5f, result["Low"]);
        Assert.Equal(2f, result["High"]);
    }

    [Fact]
    public void AdapterReportsTheModelsError()
    {
        var model = new RecordingModel { Predict = _ => throw new FormatException("bad weights") };
        var adapter = new SdkModelRunnerAdapter("m", model, new[] { In("a", "TagA") }, new[] { Out("y", "Y") });

        // The model's exception comes back wrapped in InvalidOperationException with the original
        // as inner exception.
        var error = Assert.Throws<InvalidOperationException>(() => adapter.Predict(new[] { 1f }));
        Assert.IsType<FormatException>(error.InnerException);
    }

    [Fact]
    public void SetParameterReplacesKnownValueAsText()
    {
        var model = new RecordingModel();
        model.SetParameter("gain", 2.5);
        // An unknown name is ignored, so the list still has its single parameter, now holding 2.5
        // as text.
        model.SetParameter("unknown", 1);

        Assert.Equal("2.5", model.Parameters.Single().Value);
    }
}
