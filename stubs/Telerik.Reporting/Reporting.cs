// Stand-in for Telerik Reporting: the report model the engine walks (report, items, parameters, SQL
// data sources) and the report sources it hands to the renderer. Report documents (.trdp packages)
// are not read and reports are not rendered here: those calls throw NotSupportedException.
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
        public IReportDocument UnpackageDocument(Stream packageStream)
        {
            throw new NotSupportedException("Reading Telerik report packages (.trdp): no report library is available");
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
        public RenderingResult RenderReport(string format, ReportSource reportSource, System.Collections.Hashtable deviceInfo)
        {
            throw new NotSupportedException("Rendering Telerik reports (" + format + "): no report library is available");
        }
    }
}
