// Stand-in for fo-dicom (not served here): the set-up of its services.
using FellowOakDicom.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom;

public class DicomSetupBuilder
{
    private readonly ServiceCollection _services = new();

    /// <summary>The services of the last Build(), used by the DICOM servers.</summary>
    internal static IServiceProvider? Services { get; private set; }

    public DicomSetupBuilder RegisterServices(Action<IServiceCollection> register)
    {
        register(_services);
        return this;
    }

    public IServiceProvider Build() => Services = _services.BuildServiceProvider();
}

public static class DicomServiceCollectionExtensions
{
    public static IServiceCollection AddFellowOakDicom(this IServiceCollection services)
    {
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton<DicomServiceDependencies>();
        return services;
    }
}
