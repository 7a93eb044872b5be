// Stand-in for nopCommerce's Nop.Services.Events: event consumers and the publisher.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events
{
    /// <summary>
    /// Handles an event.
    /// </summary>
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>
    /// Publishes events.
    /// </summary>
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>
    /// Calls every registered IConsumer of the event; a failing consumer is logged and the others still run.
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await _serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}
