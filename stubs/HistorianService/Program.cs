// Stand-in for the remote historian service: takes ingest batches, keeps the samples in memory and
// answers queries from them. Start: dotnet run --project stubs/HistorianService -- --urls http://127.0.0.1:8090
using Shared.Historian.Contracts;

HistorianServiceHost.Build(args).Run();

public static class HistorianServiceHost
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var samples = new List<HistorianSampleDto>();

        app.MapPost("api/v1/historian/ingest/batch", (HistorianIngestBatchDto batch) =>
        {
            lock (samples)
                samples.AddRange(batch.Samples);
            return new HistorianIngestResultDto(true, batch.Samples.Count);
        });

        app.MapGet("api/v1/historian/query", ([AsParameters] HistorianQueryRequestDto request) =>
        {
            lock (samples)
            {
                var points = samples
                    .Where(s => string.Equals(s.TagName, request.TagName, StringComparison.OrdinalIgnoreCase)
                        && s.TimestampMs >= request.StartTimeMs && s.TimestampMs <= request.EndTimeMs)
                    .OrderBy(s => s.TimestampMs)
                    .Take(request.MaxRows > 0 ? request.MaxRows : int.MaxValue)
                    .Select(s => new HistorianPointDto(s.TimestampMs, s.Value, s.Quality))
                    .ToList();
                return new HistorianQueryResponseDto(request.TagName, points);
            }
        });

        return app;
    }
}
