/*
 * Ways to handle an embedded message file. Each has a Description text, and the explicit values 0
 * to 3 fix their numbers.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum EmbeddedMessageHandling
    {
        [Description("Parse the message file")]
        Parse = 0,

        [Description("Import message file as attachment")]
        ImportAsMessage = 1,

        [Description("Ignore the message file")]
        Ignore = 2,

        [Description("Raise error")]
        Error = 3
    }
}
