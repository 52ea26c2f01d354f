/*
 * Runs a small JSON REST endpoint on HttpListener that reports health and lets clients read and
 * write tags held by a TagManager. Initialize copies the api_gateway.rest settings into fields.
 * Start opens the listener and runs a background accept loop, and each accepted request runs on
 * its own task that authorizes, routes by path and method, and writes a JSON reply. SetTagManager
 * must be called before Start, or Start stays idle. Request tasks read _apiKey, _enableCors and
 * _tagManager, while only the lifecycle methods replace the listener fields.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.ApiGateway;

/// <summary>
/// HTTP API: health and tag access.
/// Configured under api_gateway.rest in communications.json.
/// </summary>
public sealed class ApiGatewayModule : ModuleBase
{
    /// <summary>
    /// Injected through SetTagManager; each handler copies it into a local once and answers 503 if
    /// it is null.
    /// </summary>
    private TagManager? _tagManager;
    private HttpListener? _listener;
    /// <summary>
    /// The token source and loop task are created together in Start, and StopListener disposes and
    /// clears both.
    /// </summary>
    private CancellationTokenSource? _listenCts;
    private Task? _listenTask;
    /// <summary>
    /// When non-empty this always ends with '/', because it passes through NormalizePrefix.
    /// </summary>
    private string _listenPrefix = string.Empty;
    /// <summary>
    /// An empty key turns authorization off entirely; see Authorize.
    /// </summary>
    private string _apiKey = string.Empty;
    private bool _restEnabled;
    private bool _enableCors;

    public override string ModuleName => "ApiGatewayModule";
    public override string DisplayName => "API Gateway";
    public override IReadOnlyList<string> Dependencies => new[] { "TagsModule" };

    public void SetTagManager(TagManager tagManager) => _tagManager = tagManager;

    public override bool Initialize(JsonObject? config = null)
    {
        // Tearing down first means that re-initializing a running module releases the old prefix
        // before new settings replace the fields.
        StopListener();
        _restEnabled = false;
        _listenPrefix = string.Empty;
        _apiKey = string.Empty;
        _enableCors = false;

        // A missing section is not a failure: the module reports itself disabled and Initialize
        // still returns true.
        if (config is null || config["api_gateway"] is not JsonObject gw)
        {
            SetStatus("Disabled (no api_gateway in communications.json)");
            RaiseInitialized();
            return true;
        }

        if (gw["rest"] is not JsonObject rest)
        {
            SetStatus("Disabled (no rest section)");
            RaiseInitialized();
            return true;
        }

        _restEnabled = rest["enabled"]?.GetValue<bool>() ?? false;
        _listenPrefix = NormalizePrefix(rest["listenUrl"]?.GetValue<string>() ?? "http://localhost:8080/");
        _apiKey = rest["apiKey"]?.GetValue<string>() ?? string.Empty;
        _enableCors = rest["enableCors"]?.GetValue<bool>() ?? true;

        if (!_restEnabled)
        {
            SetStatus("REST disabled");
            RaiseInitialized();
            return true;
        }

        // Only reached when listenUrl is given but blank, since the default is non-empty.
        if (string.IsNullOrWhiteSpace(_listenPrefix))
        {
            SetStatus("Invalid listenUrl");
            RaiseError("ApiGateway: listenUrl is empty");
            RaiseInitialized();
            return false;
        }

        SetStatus($"REST configured ({_listenPrefix})");
        RaiseInitialized();
        return true;
    }

    public override bool Start()
    {
        // Returns true without listening, so a disabled gateway or a missing tag manager does not
        // count as a start failure.
        if (!_restEnabled || _tagManager is null)
        {
            SetRunning(false);
            return true;
        }

        // Clears any earlier listener so that calling Start twice never leaves two accept loops
        // running.
        StopListener();
        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(_listenPrefix);
            listener.Start();
            _listener = listener;
            _listenCts = new CancellationTokenSource();
            var token = _listenCts.Token;
            // The loop is handed this listener instance rather than reading _listener, so
            // StopListener nulling the field does not affect a loop already running.
            _listenTask = Task.Run(() => ListenAsync(listener, token), token);
            SetRunning(true);
            Trace.WriteLine($"[ApiGatewayModule] Listening on {_listenPrefix}");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while registering the prefix or starting the listener ends here, and the
            // module is left not running.
            RaiseError($"ApiGateway start failed: {ex.Message}");
            Trace.TraceError("[ApiGatewayModule] Start: {0}", ex);
            SetRunning(false);
            return false;
        }
    }

    public override void Stop()
    {
        StopListener();
        SetRunning(false);
    }

    public override void Shutdown()
    {
        Stop();
    }

    /// <summary>
    /// The order matters: cancel the token, then stop and close the listener so a pending
    /// GetContextAsync throws and the loop exits, then wait for it. Each step swallows its own
    /// exception so teardown always reaches the end.
    /// </summary>
    private void StopListener()
    {
        try
        {
            _listenCts?.Cancel();
        }
        catch { /* ignore */ }

        try
        {
            _listener?.Stop();
        }
        catch { /* ignore */ }

        try
        {
            _listener?.Close();
        }
        catch { /* ignore */ }

        _listener = null;

        if (_listenTask is not null)
        {
            try
            {
                // Waits at most three seconds for the accept loop only; request tasks already
                // dispatched are not awaited.
                _listenTask.Wait(TimeSpan.FromSeconds(3));
            }
            catch { /* ignore */ }
            _listenTask = null;
        }

        _listenCts?.Dispose();
        _listenCts = null;
    }

    private async Task ListenAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext? ctx = null;
            try
            {
                // GetContextAsync takes no token, so a stop is seen here only as one of the
                // exceptions below after the listener closes.
                ctx = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other accept errors are logged and the loop keeps accepting unless a stop was
                // requested.
                if (cancellationToken.IsCancellationRequested)
                    break;
                Trace.WriteLine($"[ApiGatewayModule] Accept error: {ex.Message}");
                continue;
            }

            if (ctx is null)
                continue;

            // Handling each request on its own task keeps a slow handler from blocking accepts;
            // CancellationToken.None lets an already accepted request finish after a stop.
            _ = Task.Run(() =>
            {
                try
                {
                    ProcessRequest(ctx);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[ApiGatewayModule] Request error: {ex.Message}");
                    try
                    {
                        // Best-effort 500 reply; this may fail if the handler had already started
                        // writing, and that failure is swallowed.
                        ctx.Response.StatusCode = 500;
                        ctx.Response.Close();
                    }
                    catch { /* ignore */ }
                }
            }, CancellationToken.None);
        }
    }

    private void ProcessRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        // Added before any branch, so the CORS headers appear on every reply, including preflight
        // and 401.
        if (_enableCors)
        {
            res.Headers.Add("Access-Control-Allow-Origin", "*");
            res.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, OPTIONS");
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-Api-Key, Authorization");
        }

        // Preflight is answered before Authorize, so a browser can send OPTIONS without the key.
        if (string.Equals(req.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            res.StatusCode = 204;
            res.Close();
            return;
        }

        if (!Authorize(req))
        {
            WriteJson(res, 401, new JsonObject { ["error"] = "Unauthorized" });
            return;
        }

        // Trailing slashes are trimmed, so "/api/v1/tags/" lists all tags; "/" trims to empty and
        // is restored.
        var path = req.Url?.AbsolutePath ?? "/";
        path = path.TrimEnd('/');
        if (string.IsNullOrEmpty(path))
            path = "/";

        if (string.Equals(path, "/health", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/api/v1/health", StringComparison.OrdinalIgnoreCase))
        {
            WriteJson(res, 200, new JsonObject { ["status"] = "ok", ["module"] = "ApiGatewayModule" });
            return;
        }

        if (string.Equals(path, "/api/v1/tags", StringComparison.OrdinalIgnoreCase)
            && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            ListTags(res);
            return;
        }

        if (path.StartsWith("/api/v1/tags/", StringComparison.OrdinalIgnoreCase))
        {
            var name = Uri.UnescapeDataString(path["/api/v1/tags/".Length..]);
            if (string.IsNullOrEmpty(name))
            {
                WriteJson(res, 404, new JsonObject { ["error"] = "Tag name required" });
                return;
            }

            if (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                GetOneTag(res, name);
                return;
            }

            if (string.Equals(req.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
            {
                PutTag(req, res, name);
                return;
            }
        }

        WriteJson(res, 404, new JsonObject { ["error"] = "Not found" });
    }

    /// <summary>
    /// The key may arrive as X-Api-Key or as "Authorization: Bearer &lt;key&gt;". Both values are
    /// compared case-sensitively, while the "Bearer" scheme word is matched in any case.
    /// </summary>
    private bool Authorize(HttpListenerRequest req)
    {
        if (string.IsNullOrEmpty(_apiKey))
            return true;

        var h = req.Headers["X-Api-Key"];
        if (!string.IsNullOrEmpty(h) && string.Equals(h, _apiKey, StringComparison.Ordinal))
            return true;

        var auth = req.Headers["Authorization"];
        if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = auth["Bearer ".Length..].Trim();
            if (string.Equals(token, _apiKey, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Names for which GetTag returns null are left out of the array instead of failing the whole
    /// listing.
    /// </summary>
    private void ListTags(HttpListenerResponse res)
    {
        var tm = _tagManager;
        if (tm is null)
        {
            WriteJson(res, 503, new JsonObject { ["error"] = "Tag manager not available" });
            return;
        }

        var arr = new JsonArray();
        foreach (var name in tm.GetTagNames())
        {
            var tag = tm.GetTag(name);
            if (tag is null)
                continue;
            arr.Add(new JsonObject
            {
                ["name"] = name,
                ["value"] = JsonValue.Create(tag.GetValue()),
                ["quality"] = tag.GetQuality().ToString()
            });
        }

        WriteJson(res, 200, new JsonObject { ["tags"] = arr });
    }

    /// <summary>
    /// Existence is checked with HasTag first; if GetTag still returns null, the reply carries a
    /// null value and an empty quality.
    /// </summary>
    private void GetOneTag(HttpListenerResponse res, string tagName)
    {
        var tm = _tagManager;
        if (tm is null)
        {
            WriteJson(res, 503, new JsonObject { ["error"] = "Tag manager not available" });
            return;
        }

        if (!tm.HasTag(tagName))
        {
            WriteJson(res, 404, new JsonObject { ["error"] = "Tag not found" });
            return;
        }

        var tag = tm.GetTag(tagName);
        WriteJson(res, 200, new JsonObject
        {
            ["name"] = tagName,
            ["value"] = JsonValue.Create(tag?.GetValue()),
            ["quality"] = tag?.GetQuality().ToString() ?? ""
        });
    }

    /// <summary>
    /// The body is decoded with the request's declared encoding. An empty body is treated as "{}",
    /// so it yields the missing-"value" 400 rather than "Invalid JSON". Written values always get
    /// Good quality, and the reply echoes the converted value.
    /// </summary>
    private void PutTag(HttpListenerRequest req, HttpListenerResponse res, string tagName)
    {
        var tm = _tagManager;
        if (tm is null)
        {
            WriteJson(res, 503, new JsonObject { ["error"] = "Tag manager not available" });
            return;
        }

        if (!tm.HasTag(tagName))
        {
            WriteJson(res, 404, new JsonObject { ["error"] = "Tag not found" });
            return;
        }

        string body;
        using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
        {
            body = reader.ReadToEnd();
        }

        object? valueObj;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("value", out var vel))
            {
                WriteJson(res, 400, new JsonObject { ["error"] = "JSON body must contain \"value\"" });
                return;
            }

            valueObj = JsonElementToObject(vel);
        }
        catch (JsonException)
        {
            WriteJson(res, 400, new JsonObject { ["error"] = "Invalid JSON" });
            return;
        }

        if (!tm.SetExternalTagValue(tagName, valueObj, TagQuality.Good))
        {
            WriteJson(res, 500, new JsonObject { ["error"] = "Update failed" });
            return;
        }

        WriteJson(res, 200, new JsonObject { ["name"] = tagName, ["value"] = JsonValue.Create(valueObj), ["ok"] = true });
    }

    /// <summary>
    /// Numbers that fit Int64 become long, others become double: 3 gives 3L, and 3.5 or 1e300 give
    /// a double. Arrays and objects are passed on as their raw JSON text.
    /// </summary>
    private static object? JsonElementToObject(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.TryGetInt64(out var l) ? (object)l : el.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Array => el.GetRawText(),
            JsonValueKind.Object => el.GetRawText(),
            _ => el.GetRawText()
        };
    }

    /// <summary>
    /// Content-Length is set from the UTF-8 byte count before writing, and the response is closed
    /// here, which ends every request except preflight.
    /// </summary>
    private static void WriteJson(HttpListenerResponse res, int status, JsonNode node)
    {
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(node.ToJsonString());
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }

    private static string NormalizePrefix(string url)
    {
        url = (url ?? "").Trim();
        if (string.IsNullOrEmpty(url))
            return string.Empty;
        if (!url.EndsWith('/'))
            url += "/";
        return url;
    }
}
