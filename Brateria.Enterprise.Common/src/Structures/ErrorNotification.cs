/*
 * Serializable error record that pairs a message with optional parameters; the one- and
 * two-argument constructors wrap their string arguments in a new object array, while the
 * parameterless and message-only constructors leave Params null.
 */
using System;


namespace Brateria.Enterprise.Common.Structures
{
    [Serializable()]
    public class ErrorNotification
    {
        public ErrorNotification() { }
        public ErrorNotification(string message)
        {
            Message = message;
        }
        public ErrorNotification(string message, string param1)
        {
            Message = message;
            Params = new object[] { param1 };
        }
        public ErrorNotification(string message, string param1, string param2)
        {
            Message = message;
            Params = new object[] { param1, param2 };
        }
        public string Message { get; set; }
        public object[] Params { get; set; }
    }
}
