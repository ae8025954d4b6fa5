// Stand-in for Telerik Reporting: the report model the engine and the portal walk (report, items, parameters,
// SQL data sources) and the report sources they hand to the renderer. Report packages (.trdp) are not read: each
// opens as a report without name, items or parameters, so a catalogue still lists it. Reports are not rendered
// here: rendering throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;

namespace Telerik.Reporting
{
    public interface IReportDocument
    {
    }

    public abstract class ReportObject
    {
    }

    public class ReportItemBase : ReportObject
    {
        public string Name { get; set; }

        public ReportItemBase.ItemCollection Items { get; } = new ReportItemBase.ItemCollection();

        public class ItemCollection : List<ReportItemBase>
        {
        }
    }

    public class ReportItem : ReportItemBase
    {
    }

    public class DataItem : ReportItem
    {
        public object DataSource { get; set; }
    }

    public class Report : ReportItemBase, IReportDocument
    {
        public object DataSource { get; set; }

        public ReportParameterCollection ReportParameters { get; } = new ReportParameterCollection();
    }

    public class ReportParameterCollection : List<ReportParameter>
    {
    }

    public class ReportParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public ReportParameterAvailableValues AvailableValues { get; } = new ReportParameterAvailableValues();

        public ReportParameterType Type { get; set; }

        public string Text { get; set; }

        public bool Visible { get; set; }

        public bool AllowNull { get; set; }

        public bool AllowBlank { get; set; } = true;

        public bool MultiValue { get; set; }
    }

    public enum ReportParameterType
    {
        String,
        DateTime,
        Integer,
        Float,
        Boolean
    }

    public class ReportParameterAvailableValues
    {
        public object DataSource { get; set; }
    }

    public class DataSource : ReportObject
    {
        public string Name { get; set; }
    }

    public class SqlDataSource : DataSource
    {
        public string ConnectionString { get; set; }

        public string ProviderName { get; set; }

        public string SelectCommand { get; set; }
    }

    public class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class ParameterCollection : List<Parameter>
    {
    }

    public abstract class ReportSource
    {
        public ParameterCollection Parameters { get; } = new ParameterCollection();
    }

    public class UriReportSource : ReportSource
    {
        public string Uri { get; set; }
    }

    public class InstanceReportSource : ReportSource
    {
        public IReportDocument ReportDocument { get; set; }
    }

    public class ReportPackager
    {
        /// <summary>The package's content is not read: the report has no name, items or parameters.</summary>
        public IReportDocument UnpackageDocument(Stream packageStream)
        {
            // Telerik Reporting rebuilds the packaged report definition from this stream; this
            // stub ignores the stream, so every package, even an empty or broken one, yields the
            // same blank report.
            return new Report();
        }
    }
}

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; set; }

        public string MimeType { get; set; }

        public string Extension { get; set; }

        public bool HasErrors => Errors != null && Errors.Length > 0;

        public Exception[] Errors { get; set; }
    }

    public class ReportProcessor
    {
        /// <summary>
        /// In Telerik Reporting this renders the report source in the named export format and
        /// returns the document bytes with its MIME type and extension; this stub never returns a
        /// result, whatever the format or source.
        /// </summary>
        public RenderingResult RenderReport(string format, ReportSource reportSource, System.Collections.Hashtable deviceInfo)
        {
            throw new NotSupportedException("Rendering Telerik reports (" + format + "): no report library is available");
        }
    }
}
