/*
 * Exposes a field formatter to scripts and runs it with fixed arguments that scripts cannot
 * supply.
 */
using System;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;


namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCFormatter
    {
        internal IFieldFormatter Formatter;

        public String Name { get { return Formatter.Name; } } 
        public Guid Id { get { return Formatter.Id; } } 

        public String Description { get { return Formatter.Description; } } 
        public FormatterTypes FieldFormatterType { get { return (FormatterTypes)Formatter.FieldFormatterType; } } 
       

        public string Execute(SCDocument doc, SCExtractionResult field)
        {
            // Passes 0, a Progress with no handler so reports are dropped, CancellationToken.None
            // so the call cannot be cancelled, and SrcApplications.Other as the caller.
            return Formatter.Execute(doc.Document, field.ExtractionResult, 0, new Progress<ProgressMessage>(), CancellationToken.None, global::Brateria.Enterprise.Common.SrcApplications.Other);
        }

        public string FormatValue(string value)
        {
            // Both callbacks are empty lambdas, so anything the formatter reports through them is
            // discarded.
            return Formatter.FormatValue(value, (p) => { }, (p) => { }, CancellationToken.None, global::Brateria.Enterprise.Common.SrcApplications.Other);
        }
    }
}
