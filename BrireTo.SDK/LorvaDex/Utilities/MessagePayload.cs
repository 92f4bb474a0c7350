/*
 * Immutable carrier of a notification string plus either a message string or an arbitrary object;
 * each constructor sets Notification and at most one of the others, leaving the rest null.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class MessagePayload
    {
        public MessagePayload(string notification)
        {
            Notification = notification;
        }

        public MessagePayload(string notification, string message)
        {
            Notification = notification;
            Message = message;
        }

        public MessagePayload(string notification, object messageObj)
        {
            Notification = notification;
            MessageObj = messageObj;
        }

        public string Notification { get; }

        public string Message { get; }

        public object MessageObj { get; }
    }
}
