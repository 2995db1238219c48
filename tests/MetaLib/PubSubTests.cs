/*
 * Checks the in-process MetaPubSub bus and its named-pipe bridge between a service side and a
 * desktop side. The first test covers, on one bus, handler ordering, request and reply, timeouts,
 * the no-subscriber rule and handler failures. The other two start a PubSubPipeServer over a
 * service bus and a PubSubPipeClient on a fresh pipe name. They check that service properties
 * mirror into a desktop container through the provider and observer, that requests are answered
 * across the pipe, and that a client's server-side subscription lasts only as long as the client.
 */
using Meta.Lib.Exceptions;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging.Abstractions;
using SolriRio.Common.Modules.ServiceProperties;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;

namespace Security.Tests.MetaLib;

public class PubSubTests
{
    [Fact]
    public async Task The_bus_runs_handlers_in_order_answers_requests_and_reports_what_went_wrong()
    {
        var bus = new MetaPubSub();
        var seen = new List<string>();
        // The first handler is slower by 50 ms yet still records first, so Publish completes the
        // handlers in subscription order rather than racing them.
        bus.Subscribe<SessionStateChangedMessage>(MetaPubSubUtils.GetSafeHandler<SessionStateChangedMessage>(async m => { await Task.Delay(50); seen.Add("first"); }));
        bus.Subscribe<SessionStateChangedMessage>(m => { seen.Add("second " + m.IsLocked); return Task.CompletedTask; });
        bus.Subscribe<ShowingWindowStateChangedMessage>(m => Task.CompletedTask, m => m.IsShow);

        await bus.Publish(new SessionStateChangedMessage(true));
        Assert.Equal(new[] { "first", "second True" }, seen);

        // A request is answered by whoever publishes its reply type.
        bus.Subscribe<LoginClientRequestMessage>(m => bus.Publish(new UpdateLanguagePropertiesMessage(m.LanguageTag)));
        // Process publishes the request and waits for the reply type; the handler above answers by
        // publishing it with the same language tag.
        var reply = await bus.Process<LoginClientRequestMessage, UpdateLanguagePropertiesMessage>(new LoginClientRequestMessage("de-DE"));
        Assert.Equal("de-DE", reply.LanguageTag);
        // No subscriber answers this request, so the 100 ms wait ends in TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => bus.Process<ActivateScreenRequestMessage, LockWorkstationMessage>(new ActivateScreenRequestMessage(), 100));

        // No subscriber is silent unless delivery is asked for.
        await bus.Publish(new LockWorkstationMessage());
        await Assert.ThrowsAsync<NoSubscribersException>(() => bus.Publish(new LockWorkstationMessage(), new PubSubOptions { DeliverAtLeastOnce = true }));

        // A failing handler reaches the publisher, not SafePublish's caller.
        Func<LockWorkstationMessage, Task> failing = _ => throw new InvalidOperationException("boom");
        // The handler is held in a variable because Unsubscribe needs the same delegate instance.
        bus.Subscribe(failing);
        // Publish surfaces the handler's exception wrapped in AggregateException, while
        // SafePublish completes without throwing.
        await Assert.ThrowsAsync<AggregateException>(() => bus.Publish(new LockWorkstationMessage()));
        await bus.SafePublish(new LockWorkstationMessage());
        bus.Unsubscribe(failing);
        // With the failing handler gone there are no subscribers again, and a plain Publish stays
        // silent.
        await bus.Publish(new LockWorkstationMessage());
    }

    [Fact]
    public async Task Service_properties_reach_the_desktop_across_the_pipe()
    {
        // A unique pipe name per run keeps tests from reaching each other's servers.
        string pipe = "test-" + Guid.NewGuid().ToString("N");
        var serviceBus = new MetaPubSub();
        var serviceProperties = new ServicePropertiesContainer();
        // Only the provider's hookup to the service bus matters, so its reference is discarded.
        _ = new ServicePropertiesProvider(serviceProperties, serviceBus, NullLogger<ServicePropertiesProvider>.Instance);
        using var server = new PubSubPipeServer(serviceBus);
        server.StartServer(pipe);

        var desktopProperties = new ServicePropertiesContainer();
        using var client = new PubSubPipeClient(pipe);
        await client.ConnectToServer(10000);
        // The observer copies property changes arriving through the pipe client into the desktop
        // container.
        await new ServicePropertiesObserver(desktopProperties, client, NullLogger<ServicePropertiesObserver>.Instance).InitializeAsync();

        serviceProperties.TpmEnabled = true;
        // Wait.Until polls for up to 10 000 ms until the flag shows on the desktop side.
        Assert.True(await Wait.Until(() => desktopProperties.TpmEnabled, 10_000));

        // The desktop's login asks the service for the whole snapshot.
        serviceProperties.PLALimitReached = true;
        await client.PublishOnServer(new LoginClientRequestMessage(""));
        Assert.True(await Wait.Until(() => desktopProperties.PLALimitReached, 10_000));
    }

    [Fact]
    public async Task Requests_cross_the_pipe_and_a_client_that_left_no_longer_counts_as_subscriber()
    {
        string pipe = "test-" + Guid.NewGuid().ToString("N");
        var serviceBus = new MetaPubSub();
        // The appended "!" shows the reply came from the service's handler.
        serviceBus.Subscribe<LoginClientRequestMessage>(m => serviceBus.Publish(new UpdateLanguagePropertiesMessage(m.LanguageTag + "!")));
        using var server = new PubSubPipeServer(serviceBus);
        server.StartServer(pipe);

        var client = new PubSubPipeClient(pipe);
        await client.ConnectToServer(10000);
        // ProcessOnServer sends the request over the pipe and waits up to 5000 ms for the reply
        // type published on the service bus.
        var reply = await client.ProcessOnServer<LoginClientRequestMessage, UpdateLanguagePropertiesMessage>(new LoginClientRequestMessage("fr"), 5000);
        Assert.Equal("fr!", reply.LanguageTag);
        await Assert.ThrowsAsync<TimeoutException>(() => client.ProcessOnServer<ActivateScreenRequestMessage, LockWorkstationMessage>(new ActivateScreenRequestMessage(), 200));

        // The desktop's subscription makes it a subscriber on the service's bus ...
        var received = new TaskCompletionSource<LockWorkstationMessage>();
        client.MetaPubSub.Subscribe<LockWorkstationMessage>(m => { received.TrySetResult(m); return Task.CompletedTask; });
        // The local subscription receives the messages, and TrySubscribeOnServer registers the
        // client as a subscriber on the service bus.
        Assert.True(await client.TrySubscribeOnServer<LockWorkstationMessage>());
        var options = new PubSubOptions { DeliverAtLeastOnce = true };
        // DeliverAtLeastOnce would throw NoSubscribersException if the client were not counted as
        // a subscriber.
        await serviceBus.Publish(new LockWorkstationMessage(), options);
        await received.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // ... until it is gone.
        client.Dispose();
        // Publish is retried until it reports no subscribers, so the service has time to notice
        // the lost client; any other exception counts as not yet.
        Assert.True(await Wait.Until(() =>
        {
            try { serviceBus.Publish(new LockWorkstationMessage(), options).GetAwaiter().GetResult(); return false; }
            catch (NoSubscribersException) { return true; }
            catch (Exception) { return false; }
        }, 10_000));
    }
}
