/*
 * Defines the lifecycle that each module shares: an abstract Initialize that reports success,
 * Start and Stop that by default only set IsRunning, and Shutdown that by default calls Stop.
 * ModuleName is the key the manager registers, orders and finds modules by. The status and Raise
 * helpers write to Trace, prefixed with that name.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Runtime.Modules.ExecutionEngine;

/// <summary>
/// Base of every runtime module: a name, its dependencies, a lifecycle and a status line.
/// </summary>
public abstract class ModuleBase
{
    public abstract string ModuleName { get; }
    public abstract string DisplayName { get; }
    /// <summary>
    /// Lists the ModuleName values of modules that must be initialized and started before this one.
    /// </summary>
    public virtual IReadOnlyList<string> Dependencies => Array.Empty<string>();

    public string Status { get; private set; } = string.Empty;
    public bool IsRunning { get; private set; }

    public abstract bool Initialize(JsonObject? config = null);

    public virtual bool Start()
    {
        SetRunning(true);
        return true;
    }

    public virtual void Stop() => SetRunning(false);

    public virtual void Shutdown() => Stop();

    protected void SetStatus(string status)
    {
        Status = status;
        Trace.WriteLine($"[{ModuleName}] Status: {status}");
    }

    protected void SetRunning(bool running) => IsRunning = running;

    protected void RaiseInitialized() => Trace.WriteLine($"[{ModuleName}] Initialized");

    protected void RaiseError(string message) => Trace.WriteLine($"[{ModuleName}] Error: {message}");
}
