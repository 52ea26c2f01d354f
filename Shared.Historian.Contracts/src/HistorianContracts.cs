/*
 * Immutable records carry historian samples in ingest batches, the ingest outcome, query requests
 * with their returned points, and a service health report; they hold data only and have no
 * behavior.
 */
namespace Shared.Historian.Contracts;

public sealed record HistorianSampleDto(
    string TagName,
    object? Value,
    int Quality,
    long TimestampMs,
    string? Source = null,
    string? SampleId = null
);

/// <summary>
/// Record equality compares the Samples list by reference, so two batches with identical contents
/// in separate lists are not equal.
/// </summary>
public sealed record HistorianIngestBatchDto(List<HistorianSampleDto> Samples);

public sealed record HistorianIngestResultDto(
    bool Ok,
    int Accepted,
    string? Error = null
);

public sealed record HistorianQueryRequestDto(
    string TagName,
    long StartTimeMs,
    long EndTimeMs,
    int MaxRows = 0
);

public sealed record HistorianPointDto(
    long TimestampMs,
    object? Value,
    int Quality
);

public sealed record HistorianQueryResponseDto(
    string TagName,
    List<HistorianPointDto> Points
);

public sealed record HistorianHealthDto(
    string Status,
    string Service,
    string Mode
);
