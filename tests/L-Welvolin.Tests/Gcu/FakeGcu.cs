using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CalleVel;
using CalleVel.Hardware;
using GcuBroker;
using MQTTnet;

namespace LWelvolin.Tests;

/// <summary>The stand-in broker on a free loopback port, set as the GCU broker address, and a fake GCU on it that hands each command to the test.</summary>
internal sealed class FakeGcu : IAsyncDisposable
{
    private readonly LoopbackBroker _broker;

    private FakeGcu(LoopbackBroker broker, IMqttClient client) => (_broker, Client) = (broker, client);

    internal IMqttClient Client { get; }

    internal static async Task<FakeGcu> StartAsync(Func<string, JsonObject, Task> onCommand, string topics)
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the broker can bind that
        // port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // This is set before anything connects, so the code under test uses this broker.
        AppConfig.Set(WelvolinHw.BrokerConfigKey, "127.0.0.1:" + port);
        var broker = await LoopbackBroker.StartAsync(port);
        var client = new MqttClientFactory().CreateMqttClient();
        // Every message is handed over as a parsed JSON object; a non-object payload throws in the
        // handler.
        client.ApplicationMessageReceivedAsync += e =>
            onCommand(e.ApplicationMessage.Topic, JsonNode.Parse(e.ApplicationMessage.ConvertPayloadToString())!.AsObject());
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await client.SubscribeAsync(topics);
        return new FakeGcu(broker, client);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is closed before the broker stops.
        Client.Dispose();
        await _broker.DisposeAsync();
    }
}
