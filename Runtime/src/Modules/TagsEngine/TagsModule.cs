/*
 * Fills its TagManager from the config's tags array. It also exposes a TagIOHandler that reads the
 * given device into the same manager. Entries without a name are skipped, and a repeated name
 * replaces the earlier tag.
 */
using System.Text.Json.Nodes;
using Runtime.Modules.ExecutionEngine;

namespace Runtime.Modules.TagsEngine;

/// <summary>
/// Loads the tag table from tags.json and owns the I/O handler that feeds it.
/// </summary>
public sealed class TagsModule : ModuleBase
{
    public TagsModule(IIoDevice device)
    {
        TagIOHandler = new TagIOHandler(TagManager, device);
    }

    public override string ModuleName => "TagsModule";
    public override string DisplayName => "Tags";

    public TagManager TagManager { get; } = new TagManager();
    public TagIOHandler TagIOHandler { get; }

    public override bool Initialize(JsonObject? config = null)
    {
        if (config?["tags"] is JsonArray tags)
        {
            foreach (var node in tags)
            {
                var name = node?["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                // initialValue is passed as JSON text, so 12.5 arrives as "12.5" and true as
                // "true". AddTag then converts it to the data type.
                TagManager.AddTag(name,
                    node!["dataType"]?.GetValue<string>(),
                    node["initialValue"]?.ToString(),
                    node["address"]?.GetValue<string>());
            }
        }

        SetStatus($"Loaded {TagManager.GetTagNames().Count} tags");
        RaiseInitialized();
        return true;
    }
}
