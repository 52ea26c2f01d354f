/*
 * Tests the engine's REST gateway and MQTT messaging end to end. Each test writes tags.json and
 * communications.json into a TempProject, starts the engine, and then talks to it over HTTP or
 * through an in-process MQTTnet broker on a free port. The REST tests cover reading and writing
 * tags, the status codes for requests the gateway refuses, and the API key check. The MQTT test
 * sets a tag and waits for the publish.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using MQTTnet;
using MQTTnet.Server;

namespace Runtime.Tests;

[Collection("Engine")]
public class CommunicationsTests
{
    /// <summary>
    /// The order matters: the tag list test expects Count as the second entry, as listed here.
    /// </summary>
    private const string Tags = """{"tags":[{"name":"Temp","initialValue":20.5},{"name":"Count","dataType":"int","initialValue":3},{"name":"Note","dataType":"string"}]}""";

    /// <summary>
    /// In a $$$ raw string only triple braces interpolate, so the JSON's single braces stay
    /// literal; the closing braces are spaced apart because three in a row would be read as an
    /// interpolation delimiter.
    /// </summary>
    private static TempProject StartRest(int port, string apiKey = "") => new TempProject()
        .Write("tags.json", Tags)
        .Write("communications.json", $$$"""{"api_gateway":{"rest":{"enabled":true,"listenUrl":"http://localhost:{{{port}}}/","apiKey":"{{{apiKey}}}"} } }""")
        .Start();

    private static HttpRequestMessage Put(string path, string body) =>
        new(HttpMethod.Put, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task RestReadsAndWritesTags()
    {
        var port = TempProject.FreePort();
        using var project = StartRest(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };

        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("health")).StatusCode);
        Assert.Equal("ok", (await http.GetFromJsonAsync<JsonObject>("api/v1/health"))!["status"]!.ToString());
        var list = await http.GetFromJsonAsync<JsonObject>("api/v1/tags");
        Assert.Equal("Count", list!["tags"]![1]!["name"]!.ToString());

        // A write answers 200, and reading the tag back shows the new value with Good quality.
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Put("api/v1/tags/Temp", """{"value": 42.5}"""))).StatusCode);
        var tag = await http.GetFromJsonAsync<JsonObject>("api/v1/tags/Temp");
        Assert.Equal(42.5, tag!["value"]!.GetValue<double>());
        Assert.Equal("Good", tag["quality"]!.ToString());

        // The number has 19 digits, more than a double holds exactly, so this checks that the
        // digits reach the string tag unrounded.
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Put("api/v1/tags/Note", """{"value": 1234567890123456789}"""))).StatusCode);
        Assert.Equal("1234567890123456789", (await http.GetFromJsonAsync<JsonObject>("api/v1/tags/Note"))!["value"]!.ToString());
    }

    [Fact]
    public async Task RestRefusesWhatItCannotDo()
    {
        var port = TempProject.FreePort();
        using var project = StartRest(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };

        // A preflight OPTIONS request is answered with 204 and no body.
        Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "api/v1/tags"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/v1/tags/Nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.SendAsync(Put("api/v1/tags/Nope", """{"value": 1}"""))).StatusCode);
        // The body has no "value" property, so the request is rejected as malformed before any tag
        // is touched.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(Put("api/v1/tags/Temp", """{"v": 1}"""))).StatusCode);
        // "many" does not convert to the int tag, so the write fails with 500 and the tag keeps
        // its initial 3.
        var refused = await http.SendAsync(Put("api/v1/tags/Count", """{"value": "many"}"""));
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("Update failed", await refused.Content.ReadAsStringAsync());
        Assert.Equal(3, (await http.GetFromJsonAsync<JsonObject>("api/v1/tags/Count"))!["value"]!.GetValue<int>());
    }

    [Fact]
    public async Task RestWithApiKeyNeedsTheKey()
    {
        var port = TempProject.FreePort();
        using var project = StartRest(port, "secret");
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };

        // With a key configured, a request without it gets 401; the key is accepted either as
        // X-Api-Key or as a Bearer token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/tags")).StatusCode);
        var withHeader = new HttpRequestMessage(HttpMethod.Get, "api/v1/tags");
        withHeader.Headers.Add("X-Api-Key", "secret");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(withHeader)).StatusCode);
        var withBearer = new HttpRequestMessage(HttpMethod.Get, "api/v1/tags");
        withBearer.Headers.Add("Authorization", "Bearer secret");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(withBearer)).StatusCode);
    }

    [Fact]
    public async Task MqttPublishesTagChanges()
    {
        var port = TempProject.FreePort();
        var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build();
        using var broker = new MqttServerFactory().CreateMqttServer(options);
        var received = new List<(string Topic, string Payload)>();
        // The interceptor sees every message the engine publishes; it runs on the broker's threads
        // while the test polls, hence the lock.
        broker.InterceptingPublishAsync += e =>
        {
            lock (received)
                received.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        using var project = new TempProject()
            .Write("tags.json", Tags)
            .Write("communications.json", $$$"""{"messaging_manager":{"enabled":true,"mqtt":{"brokerHost":"127.0.0.1","brokerPort":{{{port}}} } } }""")
            .Start();
        var tagManager = ((Runtime.Modules.TagsEngine.TagsModule)Services.GetModule<Runtime.Modules.TagsEngine.TagsModule>("TagsModule")).TagManager;
        // Setting the tag from outside is what triggers the publish; the test waits up to the
        // default ten seconds for it.
        tagManager.SetExternalTagValue("Temp", 25.5, Runtime.Modules.TagsEngine.TagQuality.Good);

        TempProject.WaitUntil(() => { lock (received) return received.Count > 0; });
        Assert.EndsWith("/tags/Temp", received[0].Topic);
        // The payload is compared as exact text, so property order and number formatting are part
        // of what is checked.
        Assert.Equal("""{"value":25.5,"quality":"Good"}""", received[0].Payload);
        await broker.StopAsync();
    }
}
