/*
 * A plug-in model that returns gain times the sum of all input values plus offset, reading both
 * parameters as text on every prediction, so a changed parameter takes effect on the next call.
 */
using System.Globalization;
using ML.Models.Base;
using ML.SDK.Models;

namespace ML.Models.Example;

/// <summary>
/// The SDK's example plug-in: predicts gain × (sum of its inputs) + offset.
/// </summary>
public sealed class ExampleModel : BaseModel
{
    public ExampleModel()
    {
        _parameters.Add(new Parameter { Name = "gain", Type = "double", Value = "1", Description = "Factor on the sum of the inputs" });
        _parameters.Add(new Parameter { Name = "offset", Type = "double", Value = "0", Description = "Added to the result" });
    }

    public override string Name => "Example";
    public override int Id => 1;
    public override string Description => "gain × (sum of inputs) + offset";

    public override Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputValues, string? savedModelPath = null)
    {
        // Input names play no part, only values, each converted with the invariant culture; with
        // gain 2, offset 1 and one input 3 the result is 7.0.
        double sum = inputValues.Values.Sum(v => Convert.ToDouble(v, CultureInfo.InvariantCulture));
        return Task.FromResult<object>(Read("gain") * sum + Read("offset"));
    }

    public override Task Train() => Task.CompletedTask;

    private double Read(string name) =>
        double.Parse(Parameters.First(p => p.Name == name).Value, CultureInfo.InvariantCulture);
}
