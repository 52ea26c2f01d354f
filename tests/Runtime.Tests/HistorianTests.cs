/*
 * Tests the historian in its three paths. Local mode writes to a database in the project folder.
 * Remote mode sends to the historian service host started in-process, and spills to an offline
 * file while the service is down. Export sends to an ingest URL and writes to a dead-letter file
 * when that fails. Each test writes historian.json, starts the engine, sets tags through the
 * TagManager and reads back through IHistorianQuery, the service's query endpoint or the files.
 */
using System.Net.Http.Json;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.HistorianClient;
using Runtime.Modules.TagsEngine;
using Shared.Historian.Contracts;

namespace Runtime.Tests;

[Collection("Engine")]
public class HistorianTests
{
    private const string Tags = """{"tags":[{"name":"Temp"},{"name":"Other"}]}""";

    /// <summary>
    /// ExecutionEngine.Instance is read on every access, so after a restart this returns the new
    /// TagManager.
    /// </summary>
    private static TagManager TagManager =>
        ((TagsModule)ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule")!).TagManager;

    /// <summary>
    /// Queries the whole time range; in these tests maxRows 0 returns every row, while 2 returns
    /// the first two.
    /// </summary>
    private static IReadOnlyList<(DateTime TimestampUtc, object? Value, int Quality)> Query(string tag, int maxRows = 0) =>
        Services.Get<IHistorianQuery>().QueryTagValues(tag, 0, long.MaxValue, maxRows);

    private static async Task<Microsoft.AspNetCore.Builder.WebApplication> StartService(int port)
    {
        // The stub host listens on the given port and is started in-process; callers dispose it
        // with await using.
        var service = HistorianServiceHost.Build(new[] { "--urls", $"http://127.0.0.1:{port}" });
        await service.StartAsync();
        return service;
    }

    [Fact]
    public void LocalModeRecordsTagChanges()
    {
        using var project = new TempProject()
            .Write("tags.json", Tags)
            .Write("historian.json", """{"mode":"local","tags":[{"tagName":"Other","enabled":false}]}""")
            .Start();

        TagManager.SetExternalTagValue("Temp", 1.5, TagQuality.Good);
        // Bad quality is still recorded; the read-back gives 0 for Good and 2 for Bad in the first
        // two rows.
        TagManager.SetExternalTagValue("Temp", 2.5, TagQuality.Bad);
        TagManager.SetExternalTagValue("Temp", 3.5, TagQuality.Good);
        TagManager.SetExternalTagValue("Other", 9, TagQuality.Good);

        Assert.True(File.Exists(Path.Combine(project.Path, "database", "historian.db")));
        Assert.Equal(new object?[] { 1.5, 2.5, 3.5 }, Query("Temp").Select(r => r.Value));
        Assert.Equal(new[] { 0, 2 }, Query("Temp", 2).Select(r => r.Quality));
        Assert.Empty(Query("Other"));
    }

    [Fact]
    public async Task RemoteModeSendsToTheServiceAndBuffersWhileItIsDown()
    {
        var port = TempProject.FreePort();
        using var project = new TempProject().Write("tags.json", Tags);
        var offline = Path.Combine(project.Path, "offline.jsonl");
        project.Write("historian.json", $$$"""
            {"mode":"remote","remoteService":{"baseUrl":"http://127.0.0.1:{{{port}}}/","flushIntervalMs":50,
             "retry":{"maxAttempts":1,"baseDelayMs":10,"jitter":false},"offlineBuffer":{"path":"{{{offline}}}"} } }
            """).Start();

        TagManager.SetExternalTagValue("Temp", 1.5, TagQuality.Good);
        TagManager.SetExternalTagValue("Temp", 2.5, TagQuality.Good);
        ExecutionEngine.Instance.Stop();
        // After Stop the file holds one line per sample.
        Assert.Equal(2, File.ReadAllLines(offline).Length);

        await using var service = await StartService(port);
        // The file is gone once Start returns, so buffered samples are replayed during startup;
        // with the new sample the service ends up with 3.
        project.Start();
        Assert.False(File.Exists(offline));
        TagManager.SetExternalTagValue("Temp", 3.5, TagQuality.Good);
        TempProject.WaitUntil(() => Query("Temp").Count == 3);
        Assert.Equal("1.5", Query("Temp")[0].Value!.ToString());
    }

    [Fact]
    public void OfflineFileKeepsItsSizeLimit()
    {
        using var project = new TempProject().Write("tags.json", Tags);
        var offline = Path.Combine(project.Path, "offline.jsonl");
        project.Write("historian.json", $$$"""
            {"mode":"remote","remoteService":{"baseUrl":"http://127.0.0.1:{{{TempProject.FreePort()}}}/","batchSize":10000,
             "retry":{"maxAttempts":1,"baseDelayMs":10},"offlineBuffer":{"path":"{{{offline}}}","maxMB":1} } }
            """).Start();

        for (int i = 0; i < 9000; i++)
            TagManager.SetExternalTagValue("Temp", i, TagQuality.Good);
        ExecutionEngine.Instance.Stop();

        Assert.InRange(new FileInfo(offline).Length, 1024 * 1024 - 300, 1024 * 1024);
    }

    [Fact]
    public async Task ExportSendsSamplesOrWritesEachToTheDeadLetterFileOnce()
    {
        var port = TempProject.FreePort();
        await using var service = await StartService(port);
        using var project = new TempProject().Write("tags.json", Tags);
        var deadLetters = Path.Combine(project.Path, "dlq.jsonl");
        string Config(int targetPort) => $$$"""
            {"mode":"local","export":{"enabled":true,"targetUrl":"http://127.0.0.1:{{{targetPort}}}/api/v1/historian/ingest/batch",
             "flushIntervalMs":50,"retry":{"maxAttempts":2,"baseDelayMs":10,"jitter":false},"deadLetterPath":"{{{deadLetters}}}"} }
            """;

        project.Write("historian.json", Config(port)).Start();
        TagManager.SetExternalTagValue("Temp", 4.5, TagQuality.Good);
        using var http = new HttpClient();
        var url = $"http://127.0.0.1:{port}/api/v1/historian/query?tagName=Temp&startTimeMs=0&endTimeMs={long.MaxValue}";
        // The stub's query endpoint returns points in the range, so one point means the export
        // arrived.
        TempProject.WaitUntil(() => http.GetFromJsonAsync<HistorianQueryResponseDto>(url).Result!.Points.Count == 1);

        project.Write("historian.json", Config(TempProject.FreePort())).Start();
        for (int i = 1; i <= 3; i++)
            TagManager.SetExternalTagValue("Temp", i, TagQuality.Good);
        TempProject.WaitUntil(() => File.Exists(deadLetters) && File.ReadAllLines(deadLetters).Length >= 3);
        Thread.Sleep(600);
        ExecutionEngine.Instance.Stop();
        Assert.Equal(3, File.ReadAllLines(deadLetters).Length);
    }
}
