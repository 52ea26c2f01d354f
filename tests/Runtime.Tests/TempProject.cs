/*
 * Gives each engine test its own temp project folder. It writes project files into the folder,
 * starts the singleton engine on it, and on dispose stops the engine if it was started and deletes
 * the folder. The static helpers pick a free port and poll for a condition.
 */
using System.Net;
using System.Net.Sockets;
using Runtime.Modules.ExecutionEngine;

namespace Runtime.Tests;

/// <summary>
/// A project folder in the temp directory; disposing it stops the engine and deletes the folder.
/// </summary>
internal sealed class TempProject : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("rt-").FullName;

    public TempProject Write(string file, string json)
    {
        var path = System.IO.Path.Combine(Path, file);
        // Files may sit in subfolders such as models/, which are created as needed.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        return this;
    }

    private bool _started;

    public TempProject Start()
    {
        // Dispose stops the engine only when Start was called.
        _started = true;
        ExecutionEngine.Instance.Start(Path);
        return this;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read and released at once.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Polls every 50 ms until the condition holds or the timeout passes, then asserts once
        // more so a timeout fails the test.
        while (!condition() && DateTime.UtcNow < end)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        if (_started)
            ExecutionEngine.Instance.Stop();
        // A folder that cannot be deleted is left in place instead of failing the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>
/// Engine tests share ExecutionEngine.Instance, so the collection must not run in parallel.
/// </summary>
[CollectionDefinition("Engine", DisableParallelization = true)]
public sealed class EngineCollection
{
}
