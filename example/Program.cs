/*
 * Example app: a Generic Host that reads MqttOption from the "MqttOption" section of
 * appsettings.json (the command line overrides it, e.g. --MqttOption:Port=1884) and registers the
 * MQTT service with a handler that prints each message and publishes a reply to PublishTopic.
 */
using Evrerel.Mqtt;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

// The content root is the build output, so appsettings.json is found from any working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.Configure<MqttOption>(builder.Configuration.GetSection("MqttOption"));
builder.Services.AddEvrerelMqttService<ConsoleMessageHandler>();
await builder.Build().RunAsync();

/// <summary>
/// Writes each received message to the console and publishes its topic and payload as JSON to
/// PublishTopic.
/// </summary>
public class ConsoleMessageHandler : IMessageHandler
{
    private readonly IMqttPublisher _publisher;
    private readonly MqttOption _option;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ConsoleMessageHandler(IMqttPublisher publisher, IOptions<MqttOption> option)
    {
        _publisher = publisher;
        _option = option.Value;
    }

    /// <summary>
    /// 处理MQTT消息
    /// </summary>
    public async Task ProcessAsync(string topic, string payload, CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"Received [{topic}]: {payload}");
        await _publisher.PublishAsync(_option.PublishTopic!, new { Topic = topic, Payload = payload }, cancellationToken);
    }
}
