/*
 * Keeps one shared instance per type key, with later registrations replacing earlier ones; the
 * engine and its modules come from ExecutionEngine.Instance, not the registry.
 */
using System;
using System.Collections.Concurrent;
using Runtime.Modules.ExecutionEngine;

namespace Runtime
{
    public static class Services
    {
        private static readonly ConcurrentDictionary<Type, object> _registry = new ConcurrentDictionary<Type, object>();

        public static ExecutionEngine Engine => ExecutionEngine.Instance;

        public static void Register<T>(T instance) where T : class
        {
            // A null instance is ignored, so any earlier registration stays in place.
            if (instance == null) return;
            _registry[typeof(T)] = instance;
        }

        public static void Register<TInterface>(object instance) where TInterface : class
        {
            if (instance == null) return;
            _registry[typeof(TInterface)] = instance;
        }

        public static T Get<T>() where T : class
        {
            // Yields null when nothing is registered for T or when the stored object isn't a T.
            return _registry.TryGetValue(typeof(T), out var value) ? value as T : null;
        }

        public static T GetModule<T>(string moduleName) where T : class
        {
            return Engine.ModuleManager.GetModule(moduleName) as T;
        }
    }
}
