using System.Text.Json.Nodes;

namespace Runtime.Modules.ExecutionEngine;

/// <summary>
/// Holds the registered modules and runs their lifecycle in dependency order.
/// </summary>
public sealed class ModuleManager
{
    private readonly Dictionary<string, ModuleBase> _modules = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterModule(ModuleBase module) => _modules[module.ModuleName] = module;

    public ModuleBase? GetModule(string moduleName) =>
        _modules.TryGetValue(moduleName, out var module) ? module : null;

    public IReadOnlyList<ModuleBase> GetModulesInDependencyOrder()
    {
        var ordered = new List<ModuleBase>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(ModuleBase module)
        {
            if (!visited.Add(module.ModuleName))
                return;
            // A dependency that is not registered is passed over.
            foreach (var dependency in module.Dependencies)
            {
                if (_modules.TryGetValue(dependency, out var dep))
                    Visit(dep);
            }
            ordered.Add(module);
        }

        foreach (var module in _modules.Values)
            Visit(module);
        return ordered;
    }

    /// <summary>
    /// Initializes every module with the config that configFor gives it; a module that fails is
    /// not started later.
    /// </summary>
    public void InitializeAll(Func<ModuleBase, JsonObject?> configFor)
    {
        _failed.Clear();
        foreach (var module in GetModulesInDependencyOrder())
        {
            if (!module.Initialize(configFor(module)))
                _failed.Add(module.ModuleName);
        }
    }

    public void StartAll()
    {
        foreach (var module in GetModulesInDependencyOrder())
        {
            if (!_failed.Contains(module.ModuleName))
                module.Start();
        }
    }

    /// <summary>
    /// Shuts every module down in reverse order; each module's Shutdown stops it first.
    /// </summary>
    public void StopAll()
    {
        foreach (var module in GetModulesInDependencyOrder().Reverse())
            module.Shutdown();
    }

    public void Clear() => _modules.Clear();
}
