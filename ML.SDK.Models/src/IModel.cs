/*
 * Declares what each loadable model exposes: read-only identity and metadata lists, setup from a
 * context and named parameters, training, and prediction from named inputs returning an untyped
 * object.
 */
namespace ML.SDK.Models;

public interface IModel
{
    int Id { get; }
    string Name { get; }
    bool IsActive { get; }
    string Description { get; }

    IReadOnlyList<Parameter> Parameters { get; }
    IReadOnlyList<HyperParameter> HyperParameters { get; }
    IReadOnlyList<InputMapping> InputMappings { get; }
    IReadOnlyList<OutputMapping> OutputMappings { get; }

    /// <summary>
    /// The context gives the model its logging callback and cancellation token.
    /// </summary>
    Task Initialize(IModelContext context, IReadOnlyDictionary<string, object> parameters);
    Task Train();
    Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputValues, string? savedModelPath = null);
    void SetParameter(string name, object value);
    void Dispose();
}
