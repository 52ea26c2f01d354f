/*
 * Contract for reading a tag's stored history between two Unix-millisecond times.
 */
using System.Collections.Generic;

namespace Runtime.Modules.HistorianClient;

public interface IHistorianQuery
{
    IReadOnlyList<(DateTime TimestampUtc, object? Value, int Quality)> QueryTagValues(
        string tagName,
        long startTimeMs,
        long endTimeMs,
        int maxRows = 0);
}
