// Stand-in for the field I/O hardware: the inputs are read from io.json in the project folder,
// e.g. {"AI0": 21.5, "DI0": true}, on every read, so editing the file drives the inputs.
using System.Text.Json;
using System.Text.Json.Nodes;
using Runtime.Modules.TagsEngine;

namespace Stubs.Io;

public sealed class IoJsonDevice : IIoDevice
{
    private readonly string _path;

    public IoJsonDevice(string projectPath) => _path = Path.Combine(projectPath, "io.json");

    /// <summary>
    /// An address missing from the file, or a file that cannot be read, cannot be read.
    /// </summary>
    public bool TryRead(string address, out object? value)
    {
        value = null;
        try
        {
            var node = (JsonNode.Parse(File.ReadAllText(_path)) as JsonObject)?[address];
            if (node is null)
                return false;
            value = node.ToString();
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
