/*
 * Registers the MQTT service with dependency injection. One singleton instance serves as the
 * publisher and the hosted service, and the application's message handler is added alongside it.
 */
using System;
using Evrerel.Mqtt;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddEvrerelMqttService<TMessageHandler>(this IServiceCollection services)
            where TMessageHandler : class, IMessageHandler
        {
            //注册消息处理器
            services.AddSingleton(typeof(IMessageHandler), typeof(TMessageHandler));

            // The same instance is resolved below for both IMqttPublisher and the hosted service,
            // so publishes use the running client.
            services.AddSingleton<MqttService>();

            //注册 MQTT 发布器
            services.AddSingleton<IMqttPublisher>(sp => sp.GetRequiredService<MqttService>());

            //后台服务
            services.AddHostedService(sp => sp.GetRequiredService<MqttService>());

            return services;
        }

        /// <summary>
        /// Applies the configuration delegate to MqttOption and then performs the same
        /// registrations as the overload above.
        /// </summary>
        public static IServiceCollection AddEvrerelMqttService<TMessageHandler>(this IServiceCollection services, Action<MqttOption> actionSettings)
            where TMessageHandler : class, IMessageHandler
        {


            //注册配置
            services.Configure(actionSettings);

            return services.AddEvrerelMqttService<TMessageHandler>();
        }


    }
}
