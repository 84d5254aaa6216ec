/*
 * The tests' app: a Generic Host joined as the example joins it (MqttOption bound from the
 * "MqttOption" configuration section, then AddEvrerelMqttService), with a handler that records
 * each message and throws for the payloads "not json" (a JsonException) and "boom".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Evrerel.Mqtt.Tests
{
    public class RecordingHandler : IMessageHandler
    {
        public ConcurrentQueue<(string Topic, string Payload)> Received { get; } = new();

        public Task ProcessAsync(string topic, string payload, CancellationToken cancellationToken = default)
        {
            Received.Enqueue((topic, payload));
            if (payload == "not json")
            {
                JsonDocument.Parse(payload);
            }
            if (payload == "boom")
            {
                throw new InvalidOperationException(payload);
            }
            return Task.CompletedTask;
        }
    }

    public static class TestApp
    {
        /// <summary>
        /// Builds and starts the host against the broker, client id "service", subscribed to
        /// "in/#", and waits until the broker sees it connect. Each setting overrides a key under
        /// MqttOption, and a null value removes it.
        /// </summary>
        public static async Task<IHost> StartAsync(TestBroker broker, params (string Key, string? Value)[] settings)
        {
            var values = new Dictionary<string, string?>
            {
                ["MqttOption:Broker"] = "localhost",
                ["MqttOption:Port"] = broker.Port.ToString(),
                ["MqttOption:ClientId"] = "service",
                ["MqttOption:SubscribeTopics:0"] = "in/#",
            };
            foreach (var (key, value) in settings)
            {
                if (value == null)
                {
                    values.Remove("MqttOption:" + key);
                }
                else
                {
                    values["MqttOption:" + key] = value;
                }
            }
            var builder = Host.CreateApplicationBuilder();
            builder.Configuration.AddInMemoryCollection(values);
            builder.Services.Configure<MqttOption>(builder.Configuration.GetSection("MqttOption"));
            builder.Services.AddEvrerelMqttService<RecordingHandler>();
            var host = builder.Build();
            await host.StartAsync();
            await TestBroker.UntilAsync(() => broker.Connects.Count == 1);
            return host;
        }

        public static RecordingHandler Handler(this IHost host) => (RecordingHandler)host.Services.GetRequiredService<IMessageHandler>();

        public static IMqttPublisher Publisher(this IHost host) => host.Services.GetRequiredService<IMqttPublisher>();
    }
}
