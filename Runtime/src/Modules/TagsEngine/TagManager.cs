/*
 * Holds tags by case-insensitive name, keeps their insertion order, and passes changes to
 * subscribers. Writes go through SetExternalTagValue, which converts the value to the tag's type
 * and ignores writes that change nothing. Between BeginScanTick and EndScanTick, changed names are
 * collected instead of notified, so each changed tag is reported once at the end with its final
 * state. One lock guards the table, the subscriptions and the tick state. Callbacks run outside
 * that lock, so a subscriber can call back into the manager.
 */
using System.Diagnostics;
using System.Globalization;

namespace Runtime.Modules.TagsEngine;

/// <summary>
/// The runtime's tag table. Subscribers hear of a tag only when its value or quality changes;
/// during a scan tick their callbacks are held until EndScanTick.
/// </summary>
public sealed class TagManager
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, Tag> _tags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records the order in which names were first added. Adding a name again replaces its tag but
    /// keeps its position.
    /// </summary>
    private readonly List<string> _order = new();
    private readonly List<TagSubscription> _subscriptions = new();
    private readonly List<string> _changedInTick = new();
    private long? _tickId;

    /// <summary>
    /// A null or unrecognised type name, such as "float", becomes double.
    /// </summary>
    private static Type ParseDataType(string? dataType) => dataType?.ToLowerInvariant() switch
    {
        "int" => typeof(int),
        "bool" => typeof(bool),
        "string" => typeof(string),
        _ => typeof(double)
    };

    public void AddTag(string name, string? dataType, object? initialValue, string? address)
    {
        var type = ParseDataType(dataType);
        // A failed or null conversion leaves value null, and the tag then starts at its type's
        // default. For example, an initial "abc" on an int tag starts at 0, and a string tag
        // starts empty.
        TryConvert(initialValue, type, out var value);
        lock (_lock)
        {
            if (!_tags.ContainsKey(name))
                _order.Add(name);
            // Subscriptions match by name, so they still apply to a tag that has been replaced.
            _tags[name] = new Tag(name, type, value ?? (type == typeof(string) ? string.Empty : Activator.CreateInstance(type)), address);
        }
    }

    public IReadOnlyList<string> GetTagNames()
    {
        lock (_lock)
            return _order.ToList();
    }

    public Tag? GetTag(string name)
    {
        lock (_lock)
            return _tags.GetValueOrDefault(name);
    }

    public bool HasTag(string name)
    {
        lock (_lock)
            return _tags.ContainsKey(name);
    }

    /// <summary>
    /// Writes a value converted to the tag's data type; false for an unknown tag or a value that
    /// does not convert, which leaves the tag as it was.
    /// </summary>
    public bool SetExternalTagValue(string name, object? value, TagQuality quality)
    {
        Tag? tag;
        lock (_lock)
        {
            tag = _tags.GetValueOrDefault(name);
            if (tag is null || !TryConvert(value, tag.DataType, out var converted))
                return false;

            // A write with an equal value and the same quality returns true without notifying.
            // Boxed values compare by Equals, so 5 equals 5.
            if (Equals(tag.Value, converted) && tag.Quality == quality)
                return true;

            tag.Value = converted;
            tag.Quality = quality;
            // During a tick, the name is recorded once and the callbacks are held until
            // EndScanTick.
            if (_tickId is not null)
            {
                if (!_changedInTick.Contains(tag.Name))
                    _changedInTick.Add(tag.Name);
                return true;
            }
        }

        Notify(tag);
        return true;
    }

    public TagSubscription Subscribe(string tagName, Action<string, object?, TagQuality> callback)
    {
        var subscription = new TagSubscription(tagName, callback);
        lock (_lock)
            _subscriptions.Add(subscription);
        return subscription;
    }

    public void Unsubscribe(TagSubscription subscription)
    {
        lock (_lock)
            _subscriptions.Remove(subscription);
    }

    public void BeginScanTick(long tickId)
    {
        lock (_lock)
            _tickId = tickId;
    }

    /// <summary>
    /// Closes the tick and delivers the held callbacks, once per changed tag with its latest value.
    /// </summary>
    public void EndScanTick()
    {
        List<Tag> changed;
        lock (_lock)
        {
            _tickId = null;
            // Each name is held once, so a tag written three times in a tick gives one callback
            // carrying its last value and quality.
            changed = _changedInTick.Select(n => _tags[n]).ToList();
            _changedInTick.Clear();
        }

        foreach (var tag in changed)
            Notify(tag);
    }

    private void Notify(Tag tag)
    {
        List<TagSubscription> targets;
        object? value;
        TagQuality quality;
        lock (_lock)
        {
            // Value and quality are copied under the lock, so every subscriber in this round sees
            // the same state.
            targets = _subscriptions.Where(s => string.Equals(s.TagName, tag.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            value = tag.Value;
            quality = tag.Quality;
        }

        foreach (var subscription in targets)
        {
            try
            {
                subscription.Callback(tag.Name, value, quality);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[TagManager] Subscriber of '{tag.Name}' failed: {ex.Message}");
            }
        }
    }

    private static bool TryConvert(object? value, Type type, out object? converted)
    {
        try
        {
            converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            // For a reference type such as string, a null input gives null, and that counts as a
            // failed conversion.
            return converted is not null;
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            converted = null;
            return false;
        }
    }
}
