using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using MeltaLio.Core;

namespace MeltaLio.Native;

public static class Program
{
    /// <summary>The program's version, "1.0.0", as the project file sets it.</summary>
    internal static readonly string Version = typeof(Program).Assembly.GetName().Version!.ToString(3);

    /// <summary>One client for every download of the program.</summary>
    internal static readonly HttpClient Http = new();

    [STAThread]
    public static void Main(string[] args)
    {
        // A restore chosen in the last session is applied before anything reads the data files.
        Backup.ApplyPendingRestore(Version);
        _ = Task.Run(() => UsageStats.SendDailyAsync(Http, Version));
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
