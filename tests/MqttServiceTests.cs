/*
 * One test for each job of the library (register, start, receive, publish a string, publish an
 * object, stop), run through a real host against the in-process broker, then the rules the jobs
 * rest on: what the broker sees at connect, the QoS mapping, failing handlers, publishing while the
 * broker is down, and reconnecting after each drop of the link.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Xunit;

namespace Evrerel.Mqtt.Tests
{
    /// <summary>
    /// Checks each job of the MQTT service against its own in-process TestBroker, using the host
    /// from TestApp or, in the first test, one built directly through AddEvrerelMqttService.
    /// Results are judged from outside: from what the broker recorded in its Connects,
    /// Subscriptions, Published and Disconnects queues, and from what RecordingHandler received.
    /// Those queues fill from broker and client threads, so each check first polls with
    /// TestBroker.UntilAsync and only then asserts. Every test disposes its broker with await using
    /// and stops its host before it ends.
    /// </summary>
    public class MqttServiceTests
    {
        [Fact]
        public async Task Register_OneServiceIsPublisherAndHostedService()
        {
            await using var broker = await TestBroker.StartAsync();
            var builder = Host.CreateApplicationBuilder();
            // Options are set through the delegate overload instead of a bound configuration
            // section, so this test covers that way of registering too.
            builder.Services.AddEvrerelMqttService<RecordingHandler>(o =>
            {
                o.Broker = "localhost";
                o.Port = broker.Port;
                o.ClientId = "registered";
            });
            using var host = builder.Build();

            var service = host.Services.GetRequiredService<MqttService>();
            // Assert.Same shows that IMqttPublisher resolves to the very MqttService instance that
            // runs as the hosted service, not to a second object.
            Assert.Same(service, host.Services.GetRequiredService<IMqttPublisher>());
            Assert.Contains(service, host.Services.GetServices<IHostedService>());
            Assert.IsType<RecordingHandler>(host.Services.GetRequiredService<IMessageHandler>());
            await host.StartAsync();
            // The test waits for the broker to record the connect rather than assuming
            // host.StartAsync returns only after the client has connected.
            await TestBroker.UntilAsync(() => broker.Connects.Any(c => c.ClientId == "registered"));
            await host.StopAsync();
        }

        [Fact]
        public async Task Start_ConnectsAndSubscribesEachTopic()
        {
            await using var broker = await TestBroker.StartAsync();
            // The override adds index 1 to the SubscribeTopics array, and TestApp already sets
            // index 0 to "in/#". That gives two topics, which is why the wait is for a count of 2.
            using var host = await TestApp.StartAsync(broker, ("SubscribeTopics:1", "other/+"));

            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 2);
            Assert.Equal("service", Assert.Single(broker.Connects).ClientId);
            // The order of the Subscriptions queue is checked against the order of the
            // configuration indexes.
            Assert.Equal(new[] { "in/#", "other/+" }, broker.Subscriptions.Select(s => s.Topic));
            await host.StopAsync();
        }

        /// <summary>
        /// The first case sends user "user", password "secret" and expiry 0, so the broker should
        /// see a clean session with expiry 0. The second sends no user and expiry 3600, so the
        /// session is kept (clean false) and 3600 is passed on.
        /// </summary>
        [Theory]
        [InlineData("user", "0", true, 0u)]
        [InlineData(null, "3600", false, 3600u)]
        public async Task Start_SendsCredentialsOnlyWithUserName_AndKeepsSessionOnlyWithExpiry(string? userName, string expiry, bool cleanSession, uint sentExpiry)
        {
            await using var broker = await TestBroker.StartAsync();
            // A null userName removes the UserName key, so only Password is set and it must not
            // reach the broker.
            using var host = await TestApp.StartAsync(broker, ("UserName", userName), ("Password", "secret"), ("SessionExpiryInterval", expiry));

            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);
            var connect = Assert.Single(broker.Connects);
            Assert.Equal(userName, connect.UserName);
            // With no user name the broker records an empty password, even though "secret" was
            // configured.
            Assert.Equal(userName == null ? "" : "secret", connect.Password);
            Assert.Equal(cleanSession, connect.CleanSession);
            Assert.Equal(sentExpiry, connect.SessionExpiryInterval);
            await host.StopAsync();
        }

        /// <summary>
        /// "2" maps to ExactlyOnce. "5" is outside MQTT's levels 0 to 2, and the expected level for
        /// it is AtLeastOnce.
        /// </summary>
        [Theory]
        [InlineData("2", MqttQualityOfServiceLevel.ExactlyOnce)]
        [InlineData("5", MqttQualityOfServiceLevel.AtLeastOnce)]
        public async Task Qos_SubscriptionsAndPublishesUseConfiguredLevelOrAtLeastOnce(string qos, MqttQualityOfServiceLevel level)
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker, ("QOS", qos));
            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);

            await host.Publisher().PublishAsync("out/qos", "x");
            await TestBroker.UntilAsync(() => broker.Published.Any(m => m.Topic == "out/qos"));
            Assert.Equal(level, Assert.Single(broker.Subscriptions).QualityOfServiceLevel);
            Assert.Equal(level, broker.Published.Single(m => m.Topic == "out/qos").QualityOfServiceLevel);
            await host.StopAsync();
        }

        [Fact]
        public async Task Start_WithoutTopics_StaysConnected()
        {
            await using var broker = await TestBroker.StartAsync();
            // Removing index 0 leaves no subscribe topics at all. The publish that follows then
            // reaches the broker, and the single connect shows the link stayed up without topics.
            using var host = await TestApp.StartAsync(broker, ("SubscribeTopics:0", null));

            await host.Publisher().PublishAsync("out/x", "still here");
            await TestBroker.UntilAsync(() => broker.Published.Any(m => m.Topic == "out/x"));
            Assert.Empty(broker.Subscriptions);
            Assert.Single(broker.Connects);
            await host.StopAsync();
        }

        [Fact]
        public async Task Receive_HandsTopicAndPayloadToHandler()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);
            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);

            // SendAsync injects the message as if another client had published it, and "in/a"
            // matches the default "in/#" filter.
            await broker.SendAsync("in/a", "hello");
            await TestBroker.UntilAsync(() => host.Handler().Received.Contains(("in/a", "hello")));
            await host.StopAsync();
        }

        [Fact]
        public async Task Receive_AfterHandlerThrows_NextMessageStillArrives()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);
            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);

            // "not json" makes the handler throw a JsonException and "boom" an
            // InvalidOperationException. The third payload still arriving, in order, with a single
            // connect shows that handler failures neither stop delivery nor drop the link.
            await broker.SendAsync("in/a", "not json");
            await broker.SendAsync("in/a", "boom");
            await broker.SendAsync("in/a", "after");
            await TestBroker.UntilAsync(() => host.Handler().Received.Count == 3);
            Assert.Equal(new[] { "not json", "boom", "after" }, host.Handler().Received.Select(r => r.Payload));
            Assert.Single(broker.Connects);
            await host.StopAsync();
        }

        [Fact]
        public async Task Publish_String_ReachesBroker()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);

            // MQTT forbids wildcards in a publish topic, so this publish cannot succeed. The next
            // publish arriving on the same single connection shows the failure left the client
            // usable.
            await host.Publisher().PublishAsync("out/#", "not a topic");
            await host.Publisher().PublishAsync("out/text", "hello");
            await TestBroker.UntilAsync(() => broker.Published.Any(m => m.Topic == "out/text" && m.ConvertPayloadToString() == "hello"));
            Assert.Single(broker.Connects);
            await host.StopAsync();
        }

        [Fact]
        public async Task Publish_Object_SendsJsonWithNamesAsWritten()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);

            await host.Publisher().PublishAsync("out/json", new { Topic = "in/a", Count = 2 });
            await TestBroker.UntilAsync(() => broker.Published.Any(m => m.Topic == "out/json"));
            // The expected JSON keeps the property names as written, Topic and Count, with no
            // camel-casing.
            Assert.Equal("{\"Topic\":\"in/a\",\"Count\":2}", broker.Published.Single(m => m.Topic == "out/json").ConvertPayloadToString());
            await host.StopAsync();
        }

        [Fact]
        public async Task Publish_WhileBrokerDown_ReturnsAndWorksAgainOnceBack()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);
            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);

            await broker.StopAsync();
            // With the broker stopped, this publish must return instead of throwing or hanging.
            // The later DoesNotContain shows the message is not queued and resent after the
            // restart.
            await host.Publisher().PublishAsync("out/lost", "x");
            await broker.RestartAsync();
            await host.Publisher().PublishAsync("out/back", "y");
            await TestBroker.UntilAsync(() => broker.Published.Any(m => m.Topic == "out/back"));
            Assert.DoesNotContain(broker.Published, m => m.Topic == "out/lost");
            await host.StopAsync();
        }

        [Fact]
        public async Task Reconnect_AfterEachDropOfTheLink()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);
            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);

            // Two rounds show that reconnecting works more than once. Subscriptions and Connects
            // keep growing across restarts, so after restart n there are n+1 of each. The
            // 15-second wait leaves room for the client's reconnect delay.
            for (int restart = 1; restart <= 2; restart++)
            {
                await broker.StopAsync();
                await broker.RestartAsync();
                await TestBroker.UntilAsync(() => broker.Subscriptions.Count == restart + 1, 15);
                await broker.SendAsync("in/x", "after restart " + restart);
                await TestBroker.UntilAsync(() => host.Handler().Received.Contains(("in/x", "after restart " + restart)));
                await host.Publisher().PublishAsync("out/r", "after restart " + restart);
                await TestBroker.UntilAsync(() => broker.Published.Any(m => m.ConvertPayloadToString() == "after restart " + restart && m.Topic == "out/r"));
                Assert.Equal(restart + 1, broker.Connects.Count);
            }
            await host.StopAsync();
        }

        [Fact]
        public async Task Stop_DisconnectsCleanlyAndDoesNotReconnect()
        {
            await using var broker = await TestBroker.StartAsync();
            using var host = await TestApp.StartAsync(broker);
            await TestBroker.UntilAsync(() => broker.Subscriptions.Count == 1);

            await host.StopAsync();
            // Disconnect type Clean means the client itself ended the session on stop, rather than
            // the socket simply closing.
            await TestBroker.UntilAsync(() => broker.Disconnects.Count == 1);
            Assert.Equal(MqttClientDisconnectType.Clean, broker.Disconnects.Single().DisconnectType);
            // The six-second pause gives any reconnect attempt time to reach the broker before the
            // test checks that only the first connect was recorded.
            await Task.Delay(6000);
            Assert.Single(broker.Connects);
        }
    }
}
