extern alias ApiStandIn;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClinicAgent.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ClinicAgent.Tests.TestSupport))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ClinicAgent.Tests;

/// <summary>
/// Runs the tests headless through the app's own App class, with the agent's data folder in a
/// temporary directory and one API server stand-in on a free loopback port.
/// </summary>
public static class TestSupport
{
    public static string DataHome { get; } = Directory.CreateTempSubdirectory("clinicagent-tests-").FullName;

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static readonly Lazy<(WebApplication App, string Url)> Server = new(() =>
    {
        var app = ApiStandIn::ApiServer.Server.Start("http://127.0.0.1:0", Path.Combine(DataHome, "api"));
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, url);
    });

    public static string ServerUrl => Server.Value.Url;
    public static string ServerData => Path.Combine(DataHome, "api");

    /// <summary>A config pointed at the server stand-in, saved, not logged in.</summary>
    public static AppConfig NewConfig()
    {
        var config = new AppConfig { ServerUrl = ServerUrl };
        config.Save();
        return config;
    }

    /// <summary>A config logged in to the one-clinic account (Harbor Dental).</summary>
    public static async Task<AppConfig> LoggedInConfig(string email = "solo@northwind.test", string password = "solo-pass",
        string clinicId = "c-harbor")
    {
        var config = NewConfig();
        await new Core.ApiClient.LansaZaApiClient(config).LoginAsync(email, password, clinicId);
        return config;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs UI jobs until the condition holds, failing after 15 s.</summary>
    public static async Task WaitUntil(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("Timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static void Click(Avalonia.Controls.Button button) =>
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Writes a PNG of one colour, with random bytes in its name so each file is new content.</summary>
    public static string WritePng(string folder, string name, int width, int height, SKColor color)
    {
        Directory.CreateDirectory(folder);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        var path = Path.Combine(folder, name);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>Runs a dcmtk tool and returns what it printed; fails the test on a non-zero exit.</summary>
    public static string Dcmtk(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Xunit.Assert.True(process.ExitCode == 0, $"{tool} failed: {errors}");
        return output.Result + errors;
    }
}

/// <summary>
/// A file picker that always picks one file (headless windows have none); Avalonia's interface
/// is not for user code, so a proxy stands in for it.
/// </summary>
public class PickOneFile : DispatchProxy, IStorageProviderFactory
{
    private IStorageProvider _fallback = null!;
    private IStorageFile _file = null!;

    /// <summary>Every window made after this picks the file at <paramref name="path"/>.</summary>
    public static async Task Install(string path)
    {
        var proxy = Create<IStorageProvider, PickOneFile>();
        var picker = (PickOneFile)(object)proxy;
        picker._fallback = new Avalonia.Controls.Window().StorageProvider;
        picker._file = (await picker._fallback.TryGetFileFromPathAsync(new Uri(path)))!;
        // Avalonia's own service locator, hidden from its reference assemblies, takes the picker.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory))
            .Invoke(binding, [picker]);
    }

    public IStorageProvider CreateProvider(Avalonia.Controls.TopLevel topLevel) => (IStorageProvider)(object)this;

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        method!.Name == nameof(IStorageProvider.OpenFilePickerAsync)
            ? Task.FromResult<IReadOnlyList<IStorageFile>>([_file])
            : method.Invoke(_fallback, args);
}
