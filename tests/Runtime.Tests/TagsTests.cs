/*
 * Tests TagManager on its own, without the engine. It covers value conversion and refusal,
 * change-only notifications to subscribers, callbacks held during a scan tick, and TagIOHandler
 * reading inputs through IoJsonDevice.
 */
using Runtime.Modules.TagsEngine;
using Stubs.Io;

namespace Runtime.Tests;

public class TagsTests
{
    private static TagManager NewManager()
    {
        var tags = new TagManager();
        // Temp is a double bound to address AI0; Count is an int with no address.
        tags.AddTag("Temp", "double", "20.5", "AI0");
        tags.AddTag("Count", "int", "1", null);
        return tags;
    }

    [Fact]
    public void ValueThatDoesNotConvertIsRefusedAndOldValueStays()
    {
        var tags = NewManager();
        // "abc" does not convert to double and Missing is not a tag; both writes return false and
        // leave values as they were.
        Assert.False(tags.SetExternalTagValue("Temp", "abc", TagQuality.Good));
        Assert.False(tags.SetExternalTagValue("Missing", 1, TagQuality.Good));
        Assert.Equal(20.5, tags.GetTag("Temp")!.GetValue());

        // Text that converts is accepted, so "7" becomes the int 7.
        Assert.True(tags.SetExternalTagValue("Count", "7", TagQuality.Good));
        Assert.Equal(7, tags.GetTag("Count")!.GetValue());
    }

    [Fact]
    public void SubscribersHearChangesOnly()
    {
        var tags = NewManager();
        var heard = new List<(object? Value, TagQuality Quality)>();
        var subscription = tags.Subscribe("Temp", (_, v, q) => heard.Add((v, q)));

        // Writing the current value and quality raises nothing; a change in quality alone is
        // heard; after Unsubscribe nothing is.
        tags.SetExternalTagValue("Temp", 20.5, TagQuality.Good);
        tags.SetExternalTagValue("Temp", 21.0, TagQuality.Good);
        tags.SetExternalTagValue("Temp", 21.0, TagQuality.Bad);
        tags.Unsubscribe(subscription);
        tags.SetExternalTagValue("Temp", 22.0, TagQuality.Good);

        Assert.Equal(new (object?, TagQuality)[] { (21.0, TagQuality.Good), (21.0, TagQuality.Bad) }, heard);
    }

    [Fact]
    public void ScanTickHoldsCallbacksUntilItEnds()
    {
        var tags = NewManager();
        var heard = new List<object?>();
        tags.Subscribe("Temp", (_, v, _) => heard.Add(v));

        // Values update at once during a tick, but callbacks wait for EndScanTick, which delivers
        // only the latest value, 2.0.
        tags.BeginScanTick(1);
        tags.SetExternalTagValue("Temp", 1.0, TagQuality.Good);
        tags.SetExternalTagValue("Temp", 2.0, TagQuality.Good);
        Assert.Equal(2.0, tags.GetTag("Temp")!.GetValue());
        Assert.Empty(heard);
        tags.EndScanTick();

        Assert.Equal(new object?[] { 2.0 }, heard);
    }

    [Fact]
    public void ReadAllTagsTakesIoValuesAndMarksUnreadableAddressBad()
    {
        using var project = new TempProject().Write("io.json", """{"AI0": 30.25}""");
        var tags = NewManager();
        // AI9 is not in io.json, so Level keeps 5.0 and is marked Bad, while Temp takes 30.25 with
        // Good quality.
        tags.AddTag("Level", "double", "5", "AI9");
        var io = new TagIOHandler(tags, new IoJsonDevice(project.Path));

        io.ReadAllTags();

        Assert.Equal(30.25, tags.GetTag("Temp")!.GetValue());
        Assert.Equal(TagQuality.Good, tags.GetTag("Temp")!.GetQuality());
        Assert.Equal(5.0, tags.GetTag("Level")!.GetValue());
        Assert.Equal(TagQuality.Bad, tags.GetTag("Level")!.GetQuality());
    }
}
