using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GenLib.Utils
{
    /// <summary>
    /// General extension methods.
    /// </summary>
    public static class Extensions
    {
        private static readonly string LogSource = "Extensions";

        /// <summary>
        /// Raises the event, calling each subscriber that is a control through its Invoke.
        /// </summary>
        public static void InvokeOnMainThread(this EventHandler handler, object sender, EventArgs e)
        {
            InvokeOnMainThread((Delegate)handler, sender, e);
        }

        /// <summary>
        /// Raises the event, calling each subscriber that is a control through its Invoke.
        /// </summary>
        public static void InvokeOnMainThread<T>(this EventHandler<T> handler, object sender, T e)
        {
            InvokeOnMainThread((Delegate)handler, sender, e);
        }

        private static void InvokeOnMainThread(Delegate handler, object sender, object e)
        {
            if (handler == null)
            {
                return;
            }
            foreach (var subscriber in handler.GetInvocationList())
            {
                var control = subscriber.Target as Control;
                if (control != null && control.InvokeRequired)
                {
                    control.Invoke(subscriber, sender, e);
                }
                else
                {
                    subscriber.DynamicInvoke(sender, e);
                }
            }
        }

        /// <summary>
        /// Lets a task run on its own; a fault is logged, never thrown.
        /// </summary>
        public static async void FireAndForget(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Logger.Error(LogSource, string.Format("Background task failed: {0}", ex));
            }
        }

        /// <summary>
        /// Deep copy of a serializable object.
        /// </summary>
        public static object CopyFrom(this object source)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Copies every instance field of source, at all class levels, into target.
        /// </summary>
        public static void OverwriteFieldValues(this object source, object target)
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, field.GetValue(source));
                }
            }
        }
    }
}
