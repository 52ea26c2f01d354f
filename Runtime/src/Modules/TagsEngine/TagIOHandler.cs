namespace Runtime.Modules.TagsEngine;

/// <summary>
/// The field I/O hardware as the runtime sees it: one read of an address.
/// </summary>
public interface IIoDevice
{
    bool TryRead(string address, out object? value);
}

/// <summary>
/// Copies the device's inputs into the tags that name an I/O address.
/// </summary>
public sealed class TagIOHandler
{
    private readonly TagManager _tagManager;
    private readonly IIoDevice _device;

    public TagIOHandler(TagManager tagManager, IIoDevice device)
    {
        _tagManager = tagManager;
        _device = device;
    }

    /// <summary>
    /// A read value is written with Good quality; an address the device cannot read marks the tag
    /// Bad and keeps its value.
    /// </summary>
    public void ReadAllTags()
    {
        foreach (var name in _tagManager.GetTagNames())
        {
            var tag = _tagManager.GetTag(name);
            if (tag is null || string.IsNullOrWhiteSpace(tag.Address))
                continue;

            if (!_device.TryRead(tag.Address, out var value)
                || !_tagManager.SetExternalTagValue(name, value, TagQuality.Good))
            {
                _tagManager.SetExternalTagValue(name, tag.GetValue(), TagQuality.Bad);
            }
        }
    }
}
