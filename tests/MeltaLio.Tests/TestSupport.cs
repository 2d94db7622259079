using System.Net;
using System.Runtime.CompilerServices;

namespace MeltaLio.Tests;

/// <summary>AppPaths and Preferences are process-wide; tests that change them run here, one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection;

internal static class TestData
{
    /// <summary>Preferences keeps the data folder it first sees, so it is set before any test runs.</summary>
    [ModuleInitializer]
    internal static void Initialize() => AppPaths.Configure(NewFolder());

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "meltalio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Points AppPaths at a fresh, empty data folder.</summary>
    public static string NewDataDirectory()
    {
        var folder = NewFolder();
        AppPaths.Configure(folder);
        return folder;
    }

    public static PlaylistEntry Entry(string path) => new() { Id = Guid.NewGuid().ToString("N"), Name = "Test", Path = path };
}

/// <summary>Answers each request from a function and keeps the requested addresses.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];

    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests) Requests.Add(request.RequestUri!.ToString());
        return Task.FromResult(answer(request));
    }
}
