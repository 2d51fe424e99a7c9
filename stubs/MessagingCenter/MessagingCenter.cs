// Stands in for Microsoft.Maui.Controls.MessagingCenter, which MAUI 10 made internal: publish/subscribe by message name.
// A message reaches the subscriptions made with the same message string and the same sender type argument (Send<T> / Subscribe<T>),
// in the order made, on the sender's thread. Subscribers are held weakly, as in MAUI: a collected subscriber gets nothing.
// This public type of the same full name is the one the compiler picks over MAUI's internal one.
using System.Reflection;

namespace Microsoft.Maui.Controls;

public static class MessagingCenter
{
    private static readonly List<Subscription> subscriptions = new List<Subscription>();

    public static void Send<TSender>(TSender sender, string message) where TSender : class
    {
        ArgumentNullException.ThrowIfNull(sender);
        List<Subscription> matching;
        lock (subscriptions)
        {
            subscriptions.RemoveAll(s => !s.Subscriber.TryGetTarget(out _));
            matching = subscriptions.Where(s => s.Message == message && s.SenderType == typeof(TSender)).ToList();
        }
        foreach (var subscription in matching)
        {
            subscription.Invoke(sender);
        }
    }

    public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class
    {
        ArgumentNullException.ThrowIfNull(subscriber);
        ArgumentNullException.ThrowIfNull(callback);
        var subscription = new Subscription(subscriber, message, typeof(TSender), callback);
        lock (subscriptions)
        {
            subscriptions.Add(subscription);
        }
    }

    private sealed class Subscription
    {
        // A callback on the subscriber itself is held through the weak reference, so that the subscription does not keep the subscriber alive.
        private readonly MethodInfo method;
        private readonly object callbackTarget;
        private readonly bool onSubscriber;

        public Subscription(object subscriber, string message, Type senderType, Delegate callback)
        {
            Subscriber = new WeakReference<object>(subscriber);
            Message = message;
            SenderType = senderType;
            method = callback.Method;
            onSubscriber = callback.Target == subscriber;
            callbackTarget = onSubscriber ? null : callback.Target;
        }

        public WeakReference<object> Subscriber { get; }

        public string Message { get; }

        public Type SenderType { get; }

        public void Invoke(object sender)
        {
            object target = callbackTarget;
            if (onSubscriber && !Subscriber.TryGetTarget(out target))
            {
                return;
            }
            method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, new[] { sender }, null);
        }
    }
}
