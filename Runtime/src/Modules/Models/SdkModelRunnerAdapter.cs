/*
 * Wraps an SDK model so the runtime can call it with plain float lists keyed by position. The
 * constructor turns the input mappings into an ordered tag list plus a tag-to-input-name map, and
 * the output mappings into an ordered list of distinct output tags with the first as primary.
 * PredictMany pairs each float with the tag at the same index, calls the model's async prediction
 * synchronously and reshapes the result into a tag-to-float dictionary. Predict narrows that
 * dictionary to the primary tag, and disposing the adapter also disposes the wrapped model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ML.SDK.Models;

namespace Runtime.Modules.Models;

public sealed class SdkModelRunnerAdapter : IMLModelRunner, IDisposable
{
    private readonly IModel _model;
    private readonly string? _savedModelPath;
    private readonly List<string> _inputTagNames;
    /// <summary>
    /// Case-insensitive map from tag name to model input name; its keys are exactly the entries of
    /// _inputTagNames.
    /// </summary>
    private readonly Dictionary<string, string> _tagToInputName;
    /// <summary>
    /// When set, ConvertResultToFloat first swaps the result for this property's value if the
    /// result's type has it.
    /// </summary>
    private readonly string? _outputPropertyName;
    private readonly List<OutputMapping> _outputMappings;
    private readonly List<string> _outputTagNames;
    private readonly string _primaryOutputTagName;

    public string ModelId { get; }
    public string OutputTagName => _primaryOutputTagName;
    public IReadOnlyList<string> OutputTagNames => _outputTagNames;
    public IReadOnlyList<string> InputTagNames => _inputTagNames;

    public SdkModelRunnerAdapter(
        string modelId,
        IModel model,
        IEnumerable<InputMapping> inputMappings,
        IEnumerable<OutputMapping> outputMappings,
        string? savedModelPath = null,
        string? outputPropertyName = null)
    {
        ModelId = modelId;
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _savedModelPath = savedModelPath;
        _outputPropertyName = outputPropertyName;
        _inputTagNames = new List<string>();
        _tagToInputName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _outputMappings = outputMappings?.ToList() ?? new List<OutputMapping>();
        // Blank tags are dropped and duplicates removed ignoring case, keeping the first spelling
        // and order, so "Temp", "temp", "" gives ["Temp"].
        _outputTagNames = _outputMappings
            .Select(m => m.DataSourceName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Skips mappings with a blank tag or input name, and a repeated tag (ignoring case) keeps
        // its first input name, so each tag's position is that of its first valid mapping.
        foreach (var m in inputMappings)
        {
            if (string.IsNullOrWhiteSpace(m.DataSourceName) || string.IsNullOrWhiteSpace(m.InputName))
            {
                continue;
            }

            if (_tagToInputName.ContainsKey(m.DataSourceName))
            {
                continue;
            }

            _inputTagNames.Add(m.DataSourceName);
            _tagToInputName[m.DataSourceName] = m.InputName;
        }

        // The fallback to the first mapping's raw name is reached only when every output tag was
        // blank; an empty primary tag means "no primary output".
        _primaryOutputTagName = _outputTagNames.FirstOrDefault()
            ?? _outputMappings.FirstOrDefault()?.DataSourceName
            ?? string.Empty;
    }

    public float Predict(IReadOnlyList<float> inputValues)
    {
        var outputs = PredictMany(inputValues);
        if (_primaryOutputTagName.Length > 0 && outputs.TryGetValue(_primaryOutputTagName, out float primary))
        {
            return primary;
        }
        // With no primary tag or no match, returns the first value, or 0 when the dictionary is
        // empty (for example when no output tag is mapped).
        return outputs.Values.FirstOrDefault();
    }

    public IReadOnlyDictionary<string, float> PredictMany(IReadOnlyList<float> inputValues)
    {
        if (inputValues == null)
        {
            throw new ArgumentNullException(nameof(inputValues));
        }

        var modelInputValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Extra values beyond the known tags are ignored, and missing values leave later inputs
        // absent rather than zero: 3 values for 2 tags uses two, 1 value for 2 tags sends only the
        // first.
        int count = Math.Min(inputValues.Count, _inputTagNames.Count);
        for (int i = 0; i < count; i++)
        {
            string tagName = _inputTagNames[i];
            if (_tagToInputName.TryGetValue(tagName, out var modelInputName)
                && !string.IsNullOrWhiteSpace(modelInputName))
            {
                modelInputValues[modelInputName] = inputValues[i];
            }
        }

        object? result;
        try
        {
            // Blocks on the async prediction; any exception from the model propagates, wrapped
            // with the model's id.
            result = _model.PredictAsync(modelInputValues, _savedModelPath).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // The model's exception is kept as the inner exception.
            throw new InvalidOperationException($"Model '{ModelId}' failed to predict: {ex.Message}", ex);
        }

        // With no more than one distinct output tag the whole result is converted once and
        // OutputName is not consulted.
        if (_outputMappings.Count == 0 || _outputTagNames.Count <= 1)
        {
            float single = ConvertResultToFloat(result);
            // Without a primary tag there is nowhere to store the value, so the dictionary is
            // empty and Predict returns 0.
            if (string.IsNullOrEmpty(_primaryOutputTagName))
            {
                return new Dictionary<string, float>();
            }

            return new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                [_primaryOutputTagName] = single
            };
        }

        // One entry per usable mapping; when two mappings share a tag (ignoring case), the later
        // one overwrites the earlier value.
        var map = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in _outputMappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.OutputName) || string.IsNullOrWhiteSpace(mapping.DataSourceName))
            {
                continue;
            }

            float value = ExtractOutputValue(result, mapping.OutputName);
            map[mapping.DataSourceName] = value;
        }
        return map;
    }

    private float ConvertResultToFloat(object? result)
    {
        if (result == null)
        {
            return 0f;
        }

        if (!string.IsNullOrWhiteSpace(_outputPropertyName))
        {
            var prop = result.GetType().GetProperty(_outputPropertyName);
            if (prop != null)
            {
                result = prop.GetValue(result);
            }
        }

        // Numeric types are cast directly; anything else is parsed with the invariant culture, so
        // the string "3.5" gives 3.5f and an unparseable value gives 0.
        return result switch
        {
            null => 0f,
            float f => f,
            double d => (float)d,
            int i => i,
            long l => l,
            decimal m => (float)m,
            _ => TryParseFloat(result, out var parsed) ? parsed : 0f
        };
    }

    /// <summary>
    /// Lookup order is a case-insensitive dictionary key, then a public property of that name on
    /// the result type, then the whole result; values found are passed through
    /// ConvertResultToFloat, so _outputPropertyName applies to them too.
    /// </summary>
    private float ExtractOutputValue(object? result, string outputName)
    {
        if (result == null)
        {
            return 0f;
        }

        // 1) Dictionary-like outputs: key must match output name.
        if (result is System.Collections.IDictionary dict)
        {
            foreach (var key in dict.Keys)
            {
                if (key is string keyStr && string.Equals(keyStr, outputName, StringComparison.OrdinalIgnoreCase))
                {
                    return ConvertResultToFloat(dict[key]);
                }
            }
        }

        // 2) Object outputs: property name must match output name.
        var prop = result.GetType().GetProperty(outputName);
        if (prop != null)
        {
            return ConvertResultToFloat(prop.GetValue(result));
        }

        // 3) Single scalar result fallback.
        return ConvertResultToFloat(result);
    }

    private static bool TryParseFloat(object value, out float result)
    {
        // IFormattable values are formatted with the invariant culture before parsing, so a
        // decimal separator written by the current culture cannot break parsing.
        return value is IFormattable formattable
            ? float.TryParse(formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result)
            : float.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// The wrapped model is disposed here, so it must not be used after the adapter is disposed.
    /// </summary>
    public void Dispose()
    {
        _model.Dispose();
    }
}
