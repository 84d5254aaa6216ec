/*
 * Runs an MQTT client as a hosted background service that also serves as the application's
 * publisher. ExecuteAsync connects once, and ConnectAsync builds a fresh client from the options
 * snapshot, connects, subscribes and wires the receive and reconnect handlers. PublishAsync and
 * the disconnect handlers call ConnectAsync again when the link is down. The semaphore makes those
 * calls run one at a time. Incoming messages go to the registered IMessageHandler, and StopAsync
 * disconnects and disposes the client. The lock is disposed with the service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTnet;
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;


namespace Evrerel.Mqtt
{
    /// <summary>
    /// MQTT 相关配置
    /// </summary>
    public class MqttOption
    {
        /// <summary>
        /// mqtt broker
        /// </summary>
        public string? Broker { get; set; }
        /// <summary>
        /// mqtt broker 端口
        /// </summary>
        public int? Port { get; set; } = 1883;
        /// <summary>
        /// mqtt 客户端 ID
        /// </summary>
        public string? ClientId { get; set; }
        /// <summary>
        /// 会话过期间隔（秒）
        /// 0表示不设置（使用临时会话）
        /// </summary>
        public int? SessionExpiryInterval { get; set; } = 0;
        /// <summary>
        /// 订阅的主题
        /// </summary>
        public List<string>? SubscribeTopics { get; set; }
        /// <summary>
        /// 发布的主题
        /// </summary>
        public string? PublishTopic { get; set; }
        /// <summary>
        /// 服务质量等级（QoS）
        /// </summary>
        public int? QOS { get; set; } = 1;
        /// <summary>
        /// 用户名（可选认证）
        /// </summary>
        public string? UserName { get; set; }
        /// <summary>
        /// 密码（可选认证）
        /// </summary>
        public string? Password { get; set; }

    }

    /// <summary>
    /// MQTT 客户端服务
    /// </summary>
    public class MqttService : BackgroundService, IMqttPublisher
    {
        private readonly ILogger<MqttService> _logger;
        private readonly MqttOption _mqttSetting;
        private readonly IServiceProvider _serviceProvider;


        /// <summary>
        /// Replaced by a new instance on every rebuild in ConnectAsync, so handlers attached to an
        /// older instance do not carry over.
        /// </summary>
        private IMqttClient? _mqttClient;
        private bool _isConnected = false;
        /// <summary>
        /// Lets only one ConnectAsync run at a time, whether it is called from startup, a
        /// disconnect handler or PublishAsync.
        /// </summary>
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The stoppingToken of ExecuteAsync, which ends the reconnects of every client, whichever
        /// caller built it.
        /// </summary>
        private CancellationToken _stoppingToken;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MqttService(ILogger<MqttService> logger, IOptions<MqttOption> mqttSetting, IServiceProvider serviceProvider)
        {
            _logger = logger;
            // The options are read once, so configuration changes after construction are not seen.
            _mqttSetting = mqttSetting.Value;
            _serviceProvider = serviceProvider;
            _isConnected = false;
        }

        /// <summary>
        /// 执行连接 MQTT
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _stoppingToken = stoppingToken;
            // ConnectAsync catches its own failures, so a broker that cannot be reached is logged
            // and the service keeps running.
            await ConnectAsync(stoppingToken);

            // 保持服务运行
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }

        /// <summary>
        /// 连接到 MQTT Broker
        /// </summary>
        private async Task ConnectAsync(CancellationToken cancellationToken)
        {
            // If the token is cancelled while waiting, the exception is thrown before the try, so
            // Release is correctly not reached.
            await _connectLock.WaitAsync(cancellationToken);

            try
            {
                // After a stop no client is built, so none is left connected.
                if (_stoppingToken.IsCancellationRequested)
                {
                    return;
                }

                // 检查是否已连接
                if (_isConnected && _mqttClient?.IsConnected == true)
                {
                    return;
                }

                // 如果客户端已存在但未连接，先清理它
                if (_mqttClient != null)
                {
                    try
                    {
                        await _mqttClient.DisconnectAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "断开现有MQTT客户端时发生异常");
                    }
                    finally
                    {
                        // Runs even when DisconnectAsync throws, so a stale client is never
                        // reused.
                        _mqttClient.Dispose();
                        _mqttClient = null;
                    }
                }

                // 1. 创建工厂
                var mqttFactory = new MqttClientFactory();
                // 2. 创建客户端
                _mqttClient = mqttFactory.CreateMqttClient();
                // 3. 配置消息接收事件
                _mqttClient.ApplicationMessageReceivedAsync += OnMessageReceived;
                // 4. 配置断开连接事件
                _mqttClient.DisconnectedAsync += async e =>
                {
                    _isConnected = false;
                    _logger.LogWarning("MQTT连接已断开，原因: {Reason}", e.Reason);
                    // Reconnects whatever the reason: a broker that drops the link without a
                    // DISCONNECT is reported as NormalDisconnection too. The service's stopping
                    // token, not the token of the caller that built this client, ends the wait, so
                    // no new connection is made after a stop.
                    if (!_stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("将在5秒后尝试重新连接...");
                        await Task.Delay(TimeSpan.FromSeconds(5), _stoppingToken);
                        await ConnectAsync(_stoppingToken);
                    }
                };

                // 5. 使用Builder API配置连接参数
                var clientId = _mqttSetting.ClientId ?? "MqttService";
                // The keep-alive is 30 seconds and the connect timeout is 60 seconds, and neither
                // can be configured. A null Port falls back to 1883.
                var optionsBuilder = new MqttClientOptionsBuilder()
                    .WithTcpServer(_mqttSetting.Broker, _mqttSetting.Port ?? 1883)
                    .WithClientId(clientId)
                    .WithKeepAlivePeriod(TimeSpan.FromSeconds(30))
                    .WithTimeout(TimeSpan.FromSeconds(60));

                // 设置会话过期间隔（如果配置了）
                int sessionExpiryInterval = _mqttSetting.SessionExpiryInterval ?? 0;
                // For example, 3600 asks the broker to keep the session for an hour with clean
                // session off. A value of 0 or below takes the clean-session branch, so the uint
                // cast only ever sees positive numbers.
                if (sessionExpiryInterval > 0)
                {
                    // 如果会话过期间隔大于0，则不清除会话
                    // MQTTnet 使用 uint 类型表示会话过期间隔
                    optionsBuilder.WithSessionExpiryInterval((uint)sessionExpiryInterval)
                        .WithCleanSession(false);
                }
                else
                {
                    // 默认清除会话，使用临时会话
                    optionsBuilder.WithCleanSession(true);
                }

                // 如果配置了用户名，则设置认证信息
                if (!string.IsNullOrEmpty(_mqttSetting.UserName))
                {
                    // Credentials are sent only when UserName is non-empty, and Password may be
                    // null.
                    optionsBuilder.WithCredentials(_mqttSetting.UserName, _mqttSetting.Password);
                }

                var options = optionsBuilder.Build();

                // 6. 连接到Broker
                await _mqttClient.ConnectAsync(options, cancellationToken);
                // The flag is set only after ConnectAsync returns without throwing.
                _isConnected = true;
                _logger.LogInformation("MQTT 客户端已连接到 {Broker}，ClientId: {ClientId}", _mqttSetting.Broker, clientId);

                // 7. 订阅主题
                var subscribeTopics = _mqttSetting.SubscribeTopics;
                // With no topics the connection stays up and _isConnected stays true. The client
                // just receives nothing.
                if (subscribeTopics == null || subscribeTopics.Count == 0)
                {
                    _logger.LogWarning("未配置订阅主题");
                    return;
                }

                // 创建QoS级别
                MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce;
                int cQos = _mqttSetting.QOS ?? 1;
                // Values 0, 1 and 2 map to the three levels. Any other value, such as 5, keeps
                // AtLeastOnce.
                if (Enum.IsDefined(typeof(MqttQualityOfServiceLevel), cQos))
                {
                    qos = (MqttQualityOfServiceLevel)cQos;
                }

                // Topics are subscribed one at a time. A failure part way through is caught below
                // and clears _isConnected even though the client is connected, so the next
                // ConnectAsync rebuilds the client.
                foreach (var topic in subscribeTopics)
                {
                    await _mqttClient.SubscribeAsync(
                        new MqttTopicFilterBuilder()
                            .WithTopic(topic)
                            .WithQualityOfServiceLevel(qos)
                            .Build(),
                        cancellationToken);

                    _logger.LogInformation("已订阅主题: {Topic}", topic);
                }


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MQTT 连接失败");
                _isConnected = false;
            }
            finally
            {
                // Always releases the lock, including on the early returns above.
                _connectLock.Release();
            }
        }

        /// <summary>
        /// 处理接收到的消息
        /// </summary>
        private async Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            var topic = e.ApplicationMessage.Topic;
            // The payload is decoded as a string before it is logged and passed on.
            var payload = e.ApplicationMessage.ConvertPayloadToString();

            _logger.LogInformation("MQTT 收到消息 [{Topic}]: {Payload}", topic, payload);

            try
            {
                // 获取消息处理器
                var handler = _serviceProvider.GetRequiredService<IMessageHandler>();
                // The handler gets CancellationToken.None, so service shutdown does not cancel a
                // message that is being processed.
                await handler.ProcessAsync(topic, payload, CancellationToken.None);
            }
            catch (JsonException jsonEx)
            {
                // JSON errors thrown by the handler are logged apart from other errors. Every
                // exception is caught here, so none propagates back into the client's event.
                _logger.LogError(jsonEx, "JSON解析失败: {Payload}", payload);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理消息失败: {Payload}", payload);
            }
        }

        /// <summary>
        /// 发布消息到 MQTT 主题（字符串）
        /// </summary>
        public async Task PublishAsync(string topic, string payload, CancellationToken ct = default)
        {
            // Makes one reconnect attempt. If that fails, the call returns without throwing, and
            // the caller cannot tell the message was not sent.
            if (_mqttClient == null || !_isConnected || !_mqttClient.IsConnected)
            {
                _logger.LogWarning("MQTT 未连接，无法发布消息到 {Topic}", topic);
                // 尝试重新连接
                await ConnectAsync(ct);
                if (_mqttClient == null || !_isConnected || !_mqttClient.IsConnected)
                {
                    return;
                }
            }

            try
            {
                // 创建QoS级别
                MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce;
                // Uses the same QoS mapping as the subscriptions.
                int cQos = _mqttSetting.QOS ?? 1;
                if (Enum.IsDefined(typeof(MqttQualityOfServiceLevel), cQos))
                {
                    qos = (MqttQualityOfServiceLevel)cQos;
                }

                var builder = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(qos)
                    .WithRetainFlag(false);

                var message = builder.Build();

                await _mqttClient.PublishAsync(message, ct);

                _logger.LogInformation("MQTT 已发布消息到 {Topic}", topic);
            }
            catch (Exception ex)
            {
                // The flag is cleared only when the link is down, so the next publish goes
                // through ConnectAsync. A failure on a live link, such as a topic with '#', keeps
                // the client: rebuilding it from inside the message handler would wait on itself.
                // The exception is not rethrown.
                _logger.LogError(ex, "MQTT 发布消息失败: {Topic}", topic);
                // 标记连接状态为未连接，触发重连
                _isConnected = _mqttClient?.IsConnected == true;
            }
        }

        /// <summary>
        /// 发布消息到 MQTT 主题（对象）
        /// </summary>
        public async Task PublishAsync<T>(string topic, T message, CancellationToken cancellationToken = default) where T : class
        {
            // Uses default System.Text.Json settings, so property names keep their casing. For
            // example, new { Id = 1 } becomes {"Id":1}.
            var jsonMessage = JsonSerializer.Serialize(message);
            await PublishAsync(topic, jsonMessage, cancellationToken);
        }

        /// <summary>
        /// Stop服务
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("正在停止MQTT服务...");
            // base.StopAsync cancels stoppingToken, which ends the infinite delay in ExecuteAsync
            // and the reconnects, before the client is disconnected.
            await base.StopAsync(cancellationToken);

            // Disconnects only when the flag says connected. Otherwise the client is just
            // disposed.
            if (_mqttClient != null && _isConnected)
            {
                try
                {
                    // 断开连接
                    var disconnectOptions = new MqttClientDisconnectOptionsBuilder()
                        .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
                        .Build();

                    await _mqttClient.DisconnectAsync(disconnectOptions, cancellationToken);
                    _logger.LogInformation("MQTT 客户端已断开");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MQTT 客户端断开连接时发生错误");
                }
            }

            // Waits for a ConnectAsync that is still running, so the client it built is the one
            // disposed. The lock stays usable for a publish that still waits on it.
            await _connectLock.WaitAsync(cancellationToken);
            _mqttClient?.Dispose();
            _connectLock.Release();
        }

        /// <summary>
        /// Disposes the lock with the service.
        /// </summary>
        public override void Dispose()
        {
            _connectLock.Dispose();
            base.Dispose();
        }

    }
}
