// Stand-in for the Xamarin.Forms package: DependencyService, MessagingCenter, Easing and view animations (that set their end value).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public enum DependencyFetchTarget
    {
        GlobalInstance, NewInstance
    }

    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly Dictionary<Type, Type> types = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void Register<T>() where T : class
        {
            Register<T, T>();
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate)
            {
                types[typeof(T)] = typeof(TImpl);
                instances.Remove(typeof(T));
            }
        }

        /// <summary>
        /// Only types given to Register are found here; Xamarin.Forms also registers the types
        /// named by [assembly: Dependency] attributes in loaded assemblies.
        /// </summary>
        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (gate)
            {
                Type impl;
                if (!types.TryGetValue(typeof(T), out impl))
                {
                    impl = types.Values.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                    if (impl == null)
                    {
                        return null;
                    }
                }
                if (fetchTarget == DependencyFetchTarget.NewInstance)
                {
                    return (T)Activator.CreateInstance(impl);
                }
                object instance;
                if (!instances.TryGetValue(typeof(T), out instance))
                {
                    instance = Activator.CreateInstance(impl);
                    instances[typeof(T)] = instance;
                }
                return (T)instance;
            }
        }
    }

    // Messages from a sender type to its subscribers (kept weakly), delivered on the sending thread.
    public class MessagingCenter
    {
        static readonly List<Subscription> subscriptions = new List<Subscription>();

        sealed class Subscription
        {
            public WeakReference Subscriber;
            public string Message;
            public Type SenderType;
            public Action<object> Callback;
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            List<Subscription> targets;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                targets = subscriptions.FindAll(s => s.Message == message && s.SenderType == typeof(TSender));
            }
            targets.ForEach(s => s.Callback(sender));
        }

        /// <summary>
        /// A null callback is accepted here and fails only when a message is sent; Xamarin.Forms
        /// throws ArgumentNullException for it at once.
        /// </summary>
        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            lock (subscriptions)
            {
                subscriptions.Add(new Subscription
                {
                    Subscriber = new WeakReference(subscriber ?? throw new ArgumentNullException(nameof(subscriber))),
                    Message = message,
                    SenderType = typeof(TSender),
                    Callback = s => { if (source == null || source == s) callback((TSender)s); }
                });
            }
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => s.Subscriber.Target == subscriber && s.Message == message && s.SenderType == typeof(TSender));
            }
        }
    }

    /// <summary>
    /// Linear is the only easing here and it holds no curve; Xamarin.Forms has more, each built on
    /// a function.
    /// </summary>
    public class Easing
    {
        public static readonly Easing Linear = new Easing();
    }

    // Animations end at once: the view takes the end value and the task completes (true when cancelled, as in Xamarin.Forms).
    public static class ViewExtensions
    {
        /// <summary>
        /// Every method below ignores length and easing; Xamarin.Forms animates over length
        /// milliseconds along the easing.
        /// </summary>
        static Task<bool> Done(VisualElement view, Action set)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            set();
            return Task.FromResult(false);
        }

        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null)
        {
            return Done(view, () => view.Opacity = opacity);
        }

        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null)
        {
            return Done(view, () => view.Scale = scale);
        }

        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null)
        {
            return Done(view, () =>
            {
                view.TranslationX = x;
                view.TranslationY = y;
            });
        }

        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null)
        {
            return Done(view, () => view.Rotation = rotation);
        }

        public static Task<bool> LayoutTo(this VisualElement view, Rectangle bounds, uint length = 250, Easing easing = null)
        {
            return Done(view, () => view.Layout(bounds));
        }
    }
}
