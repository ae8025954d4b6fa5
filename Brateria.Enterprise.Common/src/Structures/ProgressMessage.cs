/*
 * Progress report carrying text, a percentage, an optional process id, an exception, a document
 * process and a payload object. The exception constructors set the type to Error, and the
 * text-only ones set Message or a given type. Type reads as Object whenever Object is non-null.
 */
using System;
using Brateria.Enterprise.Common.Interfaces;


namespace Brateria.Enterprise.Common.Structures
{
    public class ProgressMessage
    {
        private ProgressTypes _type;

        public ProgressMessage(){}

        public ProgressMessage(string msg, Exception e, bool bSendMail, int processId = 0)
        {
            Text = msg;
            Exception = e;
            this.processId = processId;
            IsSendMail = bSendMail;
            _type = ProgressTypes.Error;
        }

        /// <summary>
        /// Leaves processId at 0, and mail sending stays off unless requested.
        /// </summary>
        public ProgressMessage(string msg, Exception e, IDocumentProcess docProcess, bool bSendMail = false)
        {
            Text = msg;
            Exception = e;
            DocProcess = docProcess;
            IsSendMail = bSendMail;
            _type = ProgressTypes.Error;
        }

        public ProgressMessage(string msg, Exception e)
            : this(msg, e, false, 0)
        {
        }

        /// <summary>
        /// A call with a single string picks this overload over the one with optional parameters,
        /// which gives type Message.
        /// </summary>
        public ProgressMessage(string msg)
        {
            Text = msg; 
            _type = ProgressTypes.Message;
        }

        public ProgressMessage(string message, int processId)
            : this(message, processId, ProgressTypes.Message)
        {
        }

        public ProgressMessage(string message, int processId = 0, ProgressTypes type = default)
        {
            Text = message;
            this.processId = processId;
            _type = type;
        }

        public int ProgressPercentage { get; set; }
        public string Text { get; set; }
        public int processId { get; set; }
        public bool IsTest { get; set; }
        public object Object { get; set; }
        public Exception Exception { get; set; }
        public IDocumentProcess DocProcess { get; set; }
        public bool IsSendMail { get; set; }
        /// <summary>
        /// The stored type is kept but hidden while Object is set: after Type is set to Error and
        /// Object to a value, Type reads Object, and clearing Object brings back Error.
        /// </summary>
        public ProgressTypes Type {
            get { return Object != null ? ProgressTypes.Object : _type;}
            set { _type = value; }
        }
    }
}
