// Stand-in for fo-dicom (not served here): a TCP server that runs one DicomService per connection.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom.Network;

public static class DicomServerFactory
{
    /// <summary>Starts listening at once; throws when the port can't be taken.</summary>
    public static IDicomServer Create<T>(string ipAddress, int port, object? userState = null)
        where T : DicomService, IDicomServiceProvider
    {
        var dependencies = DicomSetupBuilder.Services?.GetService<DicomServiceDependencies>()
            ?? new DicomServiceDependencies(NullLoggerFactory.Instance);
        return new DicomServer<T>(IPAddress.Parse(ipAddress), port, userState, dependencies);
    }
}

internal sealed class TcpNetworkStream(TcpClient client) : INetworkStream
{
    public Stream AsStream() => client.GetStream();
    public void Dispose() => client.Dispose();
}

internal sealed class DicomServer<T> : IDicomServer where T : DicomService, IDicomServiceProvider
{
    private readonly TcpListener _listener;
    private readonly object? _userState;
    private readonly DicomServiceDependencies _dependencies;
    private readonly HashSet<TcpClient> _clients = [];
    private volatile bool _disposed;

    public DicomServer(IPAddress address, int port, object? userState, DicomServiceDependencies dependencies)
    {
        _userState = userState;
        _dependencies = dependencies;
        _listener = new TcpListener(address, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_disposed)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception) when (_disposed)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            lock (_clients) _clients.Add(client);
            _ = Task.Run(async () =>
            {
                var logger = _dependencies.LoggerFactory.CreateLogger(typeof(T).Name);
                var service = (T)Activator.CreateInstance(typeof(T),
                    new TcpNetworkStream(client), Encoding.UTF8, logger, _dependencies)!;
                service.UserState = _userState;
                await service.RunAsync();
                lock (_clients) _clients.Remove(client);
            });
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _listener.Stop();
        lock (_clients)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
    }
}
