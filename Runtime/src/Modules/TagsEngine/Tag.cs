namespace Runtime.Modules.TagsEngine;

public enum TagQuality
{
    Good,
    Uncertain,
    Bad
}

/// <summary>
/// One named value of a fixed data type, with its quality.
/// </summary>
public sealed class Tag
{
    public Tag(string name, Type dataType, object? value, string? address)
    {
        Name = name;
        DataType = dataType;
        Value = value;
        Address = address;
    }

    public string Name { get; }
    public Type DataType { get; }
    public string? Address { get; }
    internal object? Value { get; set; }
    internal TagQuality Quality { get; set; } = TagQuality.Good;

    public object? GetValue() => Value;
    public TagQuality GetQuality() => Quality;
}

/// <summary>
/// Handle returned by TagManager.Subscribe; pass it to Unsubscribe to stop the callbacks.
/// </summary>
public sealed class TagSubscription
{
    internal TagSubscription(string tagName, Action<string, object?, TagQuality> callback)
    {
        TagName = tagName;
        Callback = callback;
    }

    public string TagName { get; }
    internal Action<string, object?, TagQuality> Callback { get; }
}
