using System.Collections.Generic;

namespace Runtime.Modules.Models;

/// <summary>
/// Contract the runtime uses to run a model against data tags.
/// </summary>
public interface IMLModelRunner
{
    string ModelId { get; }
    /// <summary>
    /// Tag that Predict reports; may be empty when no output is mapped.
    /// </summary>
    string OutputTagName { get; }

    /// All mapped output tag names, in model output order (first entry is the first output).
    IReadOnlyList<string> OutputTagNames { get; }

    IReadOnlyList<string> InputTagNames { get; }

    float Predict(IReadOnlyList<float> inputValues);
    IReadOnlyDictionary<string, float> PredictMany(IReadOnlyList<float> inputValues);
}
