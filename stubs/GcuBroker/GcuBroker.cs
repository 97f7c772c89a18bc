// Stand-in for the vendor GCU service's MQTT broker (127.0.0.1:13688 on a real machine), for tests only.
// It is a plain MQTTnet broker on a loopback port: it relays messages and knows nothing of GCU topics.
using System.Net;
using MQTTnet.Server;

namespace GcuBroker;

public sealed class LoopbackBroker : IAsyncDisposable
{
    private readonly MqttServer _server;

    private LoopbackBroker(int port)
    {
        Port = port;
        var options = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointPort(port)
            .Build();
        _server = new MqttServerFactory().CreateMqttServer(options);
    }

    public int Port { get; }

    public static async Task<LoopbackBroker> StartAsync(int port)
    {
        var broker = new LoopbackBroker(port);
        await broker._server.StartAsync();
        return broker;
    }

    public Task StopAsync() => _server.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _server.StopAsync();
        _server.Dispose();
    }
}
