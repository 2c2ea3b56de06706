// Stand-in for the Prism types the plug-in calls (Prism is not served here): the event aggregator,
// the dialog service contract and the region navigation interfaces. Called members only.
namespace Prism.Events
{
    public abstract class EventBase
    {
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action? _unsubscribe;

        public SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose()
        {
            _unsubscribe?.Invoke();
            _unsubscribe = null;
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Handlers are held by strong references, unlike Prism, where a plain Subscribe holds them
        /// weakly; here a subscriber stays alive until its token is disposed.
        /// </summary>
        private readonly List<Action<TPayload>> _handlers = new();

        public SubscriptionToken Subscribe(Action<TPayload> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return new SubscriptionToken(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            foreach (var handler in handlers) handler(payload);
        }
    }

    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public sealed class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEvent), out var existing))
                    _events[typeof(TEvent)] = existing = new TEvent();
                return (TEvent)existing;
            }
        }
    }
}

namespace Prism.Dialogs
{
    /// <summary>
    /// Only None and OK exist here, at Prism's values; Prism also has Cancel, Yes, No and others.
    /// </summary>
    public enum ButtonResult
    {
        None,
        OK,
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    public sealed record DialogResult(ButtonResult Result) : IDialogResult;

    public sealed class DialogParameters : Dictionary<string, object?>
    {
    }

    public interface IDialogService
    {
        void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback);
    }
}

namespace Prism.Navigation.Regions
{
    public sealed class NavigationContext
    {
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionAware
    {
    }

    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }
}
