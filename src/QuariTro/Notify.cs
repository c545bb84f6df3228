/*
 * Central notification hub. Send raises NewNotificationStatus with only the text of Status
 * messages and NewNotification with the whole message for other types, then appends every message
 * to a static list. The extension form lets any object call this.Send. Handlers run synchronously
 * on the sender's thread before the message is recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Timers;

namespace QuariTro
{
    public static class Notify
    {
        /// <summary>
        /// Grows with every Send; nothing in this class removes entries.
        /// </summary>
        public static List<NotifyMessage> messages = new List<NotifyMessage>();
        public static event Action<string> NewNotificationStatus;
        public static event Action<NotifyMessage> NewNotification;

        public static void Send<T>(this T context, NotifyMessage message, [CallerMemberName] string methodName = "")
        {
            if (message.Type == NotifyType.Status)
            {
                NewNotificationStatus?.Invoke(message.Message);
            }
            else
            {
                NewNotification?.Invoke(message);
            }
            messages.Add(message);

        }

        public static void Send(NotifyMessage message, [CallerMemberName] string methodName = "")
        {
            if (message.Type == NotifyType.Status)
            {
                NewNotificationStatus?.Invoke(message.Message);
            }
            else
            {
                NewNotification?.Invoke(message);
            }
            messages.Add(message);
        }
    }

    public class NotifyMessage
    {
        /// <summary>
        /// Set only by the constructor, so a message cannot change once created.
        /// </summary>
        public NotifyType Type { get; private set; }
        public string Message { get; private set; }

        public NotifyMessage(NotifyType type, string message)
        {
            Type = type;
            Message = message;
        }

        public override string ToString()
        {
            return $"{Type}: {Message}";
        }
    }

}
