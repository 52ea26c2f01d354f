using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ML.SDK.Models
{
    // ModelLoader - SDK Version
    public static class ModelLoader
    {
        /// <summary>
        /// Prefix used to identify SDK model assemblies
        /// </summary>
        public const string DllNamePrefix = "ML.Models.";

        /// <summary>
        /// Load models from a specific directory at runtime
        /// Scans for DLLs with the SDK prefix and loads model implementations
        /// </summary>
        /// <param name="directory">Directory to scan</param>
        public static List<IModel> LoadModelsFromDirectory(string directory)
        {
            var result = new List<IModel>();

            // A missing folder yields an empty list rather than an error.
            if (!Directory.Exists(directory))
            {
                return result;
            }

            // Only top-level DLLs whose file name starts with the prefix are scanned, matched
            // ignoring case.
            string[] dlls = Directory.GetFiles(directory, "*.dll", SearchOption.TopDirectoryOnly)
                .Where(dll => Path.GetFileName(dll).StartsWith(DllNamePrefix, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            foreach (var dll in dlls)
            {
                try
                {
                    // Any failure in loading or type lookup for one DLL skips that whole file, so
                    // a single bad type drops every model in it.
                    Assembly plugin = Assembly.LoadFrom(dll);

                    // Find all types that implement IModel interface
                    Type[] types = plugin.GetTypes();
                    foreach (Type type in types)
                    {
                        // Interfaces and abstract classes cannot be instantiated, so only concrete
                        // classes are created.
                        if (type.IsClass && !type.IsAbstract && typeof(IModel).IsAssignableFrom(type))
                        {
                            // Needs a public parameterless constructor; if none exists the
                            // exception aborts the rest of this DLL.
                            IModel? modelInstance = Activator.CreateInstance(type) as IModel;
                            if (modelInstance != null)
                            {
                                result.Add(modelInstance);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Silently skip failed loads - loader should not depend on logging
                    continue;
                }
            }
            return result;
        }
    }
    // ModelConfiguration - Standalone Configuration Model
    public class ModelConfiguration
    {
        /// <summary>
        /// Field names are pinned so saved files stay readable even if property names change.
        /// </summary>
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("modelKindId")] public string ModelKindId { get; set; } = string.Empty;
        [JsonPropertyName("trainedDataPath")] public string TrainedDataPath { get; set; } = string.Empty;
        [JsonPropertyName("modelType")] public string ModelType { get; set; } = "Regression";
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        [JsonPropertyName("trainingDataPath")] public string TrainingDataPath { get; set; } = string.Empty;
        [JsonPropertyName("inputMappings")] public List<InputMapping> InputMappings { get; set; } = new();
        [JsonPropertyName("outputMappings")] public List<OutputMapping> OutputMappings { get; set; } = new();
        [JsonPropertyName("parameters")] public List<Parameter> Parameters { get; set; } = new();
        [JsonPropertyName("hyperParameters")] public List<HyperParameter> HyperParameters { get; set; } = new();

        /// <summary>
        /// Case-insensitive matching lets files written with other casing still load; the
        /// attributes above already fix the camelCase names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Convert to JSON string
        /// </summary>
        public string ToJson()
        {
            return JsonSerializer.Serialize(this, JsonOptions);
        }

        /// <summary>
        /// Create from JSON string
        /// </summary>
        /// <param name="json">JSON string to deserialize</param>
        public static ModelConfiguration? FromJson(string json)
        {
            // Malformed JSON gives null instead of throwing, so callers must check for null.
            try
            {
                // Keys absent from the JSON keep the defaults above, such as model type
                // "Regression" and enabled true.
                return JsonSerializer.Deserialize<ModelConfiguration>(json, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Save to file
        /// </summary>
        /// <param name="filePath">Path where the file will be saved</param>
        public void SaveToFile(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = ToJson();
            // Overwrites any existing file at this path.
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Load from file
        /// </summary>
        /// <param name="filePath">Path of the file to load</param>
        public static ModelConfiguration? LoadFromFile(string filePath)
        {
            // A missing or empty path returns null; read errors are also turned into null below.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return null;

            try
            {
                var json = File.ReadAllText(filePath);
                return FromJson(json);
            }
            catch
            {
                return null;
            }
        }
    }

}
