/*
 * Exception with a message-only constructor and a settable Line, which stays 0 unless the thrower
 * sets it.
 */
using System;


namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class ScriptException : Exception
    {
        public ScriptException(string message) : base(message)
        {
        }
       
        public int Line { get; set; }
    }
}
