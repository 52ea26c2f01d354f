using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using ML.SDK.Models;

namespace ML.Models.Base;
/// <summary>
/// Base model implementation providing default behavior for all models.
/// </summary>
public abstract class BaseModel : IModel
{

    /// <summary>
    /// Gets the name of the model.
    /// </summary>
    public virtual string Name => "Base Model";

    /// <summary>
    /// Gets the unique identifier of the model type.
    /// </summary>
    public virtual int Id => 0;

    /// <summary>
    /// Gets a value indicating whether this model type is active.
    /// </summary>
    public virtual bool IsActive => true;

    /// <summary>
    /// Gets the description of this model.
    /// </summary>
    public virtual string Description => "Base model for all ML models";

    /// <summary>
    /// Gets the collection of configuration parameters supported by the model.
    /// </summary>
    public virtual IReadOnlyList<Parameter> Parameters => this._parameters;

    /// <summary>
    /// Gets the collection of hyper-parameters supported by the model.
    /// </summary>
    public virtual IReadOnlyList<HyperParameter> HyperParameters => this._hyperParameters;

    /// <summary>
    /// Gets the collection of input mappings for the model.
    /// </summary>
    public virtual IReadOnlyList<InputMapping> InputMappings => this._inputMappings;

    /// <summary>
    /// Gets the collection of output mappings for the model.
    /// </summary>
    public virtual IReadOnlyList<OutputMapping> OutputMappings => this._outputMappings;

    /// <summary>
    /// Gets the execution context provided by the host application.
    /// </summary>
    protected IModelContext Context { get; private set; }

    /// <summary>
    /// Initializes the model with execution context and parameters.
    /// </summary>
    /// <param name="context">Execution context.</param>
    /// <param name="parameters">Runtime parameters.</param>
    public virtual Task Initialize(IModelContext context, IReadOnlyDictionary<string, object> parameters)
    {
        // Parameters are kept by reference, not copied, so later changes by the caller are visible
        // here.
        this.Context = context;
        this._runtimeParameters = parameters;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Performs model inference and returns the prediction result.
    /// </summary>
    /// <param name="inputValues">Input values for prediction.</param>
    /// <param name="savedModelPath">Optional path to trained model weights.</param>
    /// <returns>Prediction result with model-specific output payload.</returns>
    public virtual Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputValues, string? savedModelPath = null)
    {
        // Default returns null, which the adapter turns into 0 for every output; derived models
        // override this to produce results.
        return Task.FromResult<object>(null!);
    }

    /// <summary>
    /// Trains the model using available data and mappings.
    /// </summary>
    /// <returns>A task representing the training operation.</returns>
    public abstract Task Train();

    /// <summary>
    /// Sets the value of a specific parameter by name.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <param name="value">Parameter value.</param>
    public virtual void SetParameter(string name, object value)
    {
        // Name match is exact and case-sensitive; an unknown name is silently ignored.
        var param = this._parameters.FirstOrDefault(x => x.Name == name);

        if (param != null)
        {
            int index = this._parameters.IndexOf(param);

            // The entry is replaced rather than mutated so the list keeps its order; the value is
            // stored as its ToString text.
            this._parameters[index] = new Parameter
            {
                Name = param.Name,
                Type = param.Type,
                Value = value.ToString() ?? param.Value,
                Description = param.Description
            };
        }
    }

    /// <summary>
    /// Releases resources used by the model.
    /// </summary>
    public virtual void Dispose()
    {
        // Clears the shared lists, so the Parameters, HyperParameters and mapping views read empty
        // after disposal.
        this.Context = null!;
        this._parameters.Clear();
        this._hyperParameters.Clear();
        this._inputMappings.Clear();
        this._outputMappings.Clear();
    }

    /// <summary>
    /// Internal storage for model parameters.
    /// </summary>
    protected readonly List<Parameter> _parameters = new();

    /// <summary>
    /// Internal storage for model hyper-parameters.
    /// </summary>
    protected readonly List<HyperParameter> _hyperParameters = new();

    /// <summary>
    /// Internal storage for input mappings.
    /// </summary>
    protected readonly List<InputMapping> _inputMappings = new();

    /// <summary>
    /// Internal storage for output mappings.
    /// </summary>
    protected readonly List<OutputMapping> _outputMappings = new();

    /// <summary>
    /// Internal storage for runtime parameters passed during initialization.
    /// </summary>
    protected IReadOnlyDictionary<string, object> _runtimeParameters = new Dictionary<string, object>();
}
