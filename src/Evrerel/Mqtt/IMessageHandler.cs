using System.Threading;
using System.Threading.Tasks;

namespace Evrerel.Mqtt
{
    /// <summary>
    /// MQTT消息处理器接口
    /// </summary>
    public interface IMessageHandler
    {
        /// <summary>
        /// 处理MQTT消息
        /// </summary>
        /// <param name="topic">消息主题</param>
        /// <param name="payload">消息负载</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task ProcessAsync(string topic, string payload, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// MQTT 发布器接口
    /// </summary>
    public interface IMqttPublisher
    {
        /// <summary>
        /// 发布消息到 MQTT 主题（字符串）
        /// </summary>
        /// <param name="topic">主题路径</param>
        /// <param name="payload">消息内容</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发布消息到 MQTT 主题（对象）
        /// </summary>
        /// <param name="topic">主题路径</param>
        /// <param name="message">消息对象</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task PublishAsync<T>(string topic, T message, CancellationToken cancellationToken = default) where T : class;
    }
}
