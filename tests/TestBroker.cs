/*
 * In-process MQTT broker for the tests, from MQTTnet.Server, on a free loopback port. It records
 * what clients send it (connects, subscriptions, publishes, disconnects) and can drop every link
 * the way a broker that goes away does, with a plain NormalDisconnection.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Xunit;

namespace Evrerel.Mqtt.Tests
{
    public sealed class TestBroker : IAsyncDisposable
    {
        private readonly MqttServer _server;

        public int Port { get; }
        public ConcurrentQueue<ValidatingConnectionEventArgs> Connects { get; } = new();
        public ConcurrentQueue<MqttTopicFilter> Subscriptions { get; } = new();
        public ConcurrentQueue<MqttApplicationMessage> Published { get; } = new();
        public ConcurrentQueue<ClientDisconnectedEventArgs> Disconnects { get; } = new();

        private TestBroker(int port)
        {
            Port = port;
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointPort(port)
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback)
                .Build();
            _server = new MqttServerFactory().CreateMqttServer(options);
            _server.ValidatingConnectionAsync += e => Record(Connects, e);
            _server.InterceptingSubscriptionAsync += e => Record(Subscriptions, e.TopicFilter);
            _server.InterceptingPublishAsync += e => Record(Published, e.ApplicationMessage);
            _server.ClientDisconnectedAsync += e => Record(Disconnects, e);
        }

        /// <summary>
        /// Starts a broker on a loopback port that nothing else listens on.
        /// </summary>
        public static async Task<TestBroker> StartAsync(CancellationToken cancellationToken = default)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var broker = new TestBroker(port);
            await broker._server.StartAsync();
            return broker;
        }

        /// <summary>
        /// Sends a message to the subscribers as if another client had published it.
        /// </summary>
        public Task SendAsync(string topic, string payload, CancellationToken cancellationToken = default)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
            return _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "test" }, cancellationToken);
        }

        /// <summary>
        /// Stops the broker. The clients get NormalDisconnection, as when a real broker drops the link.
        /// </summary>
        public Task StopAsync() => _server.StopAsync(new MqttServerStopOptionsBuilder()
            .WithDefaultClientDisconnectOptions(new MqttServerClientDisconnectOptions { ReasonCode = MqttDisconnectReasonCode.NormalDisconnection })
            .Build());

        public Task RestartAsync() => _server.StartAsync();

        public async ValueTask DisposeAsync()
        {
            await _server.StopAsync();
            _server.Dispose();
        }

        /// <summary>
        /// Waits until the condition holds, and fails the test after the given number of seconds.
        /// </summary>
        public static async Task UntilAsync(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the condition");
                await Task.Delay(50);
            }
        }

        private static Task Record<T>(ConcurrentQueue<T> queue, T item)
        {
            queue.Enqueue(item);
            return Task.CompletedTask;
        }
    }
}
