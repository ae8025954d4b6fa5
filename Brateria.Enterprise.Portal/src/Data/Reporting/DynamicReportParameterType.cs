/*
 * Value types a report parameter can declare; String is zero, the default.
 */
using System;

namespace Brateria.Enterprise.Portal.Data.Reporting
{
    public enum DynamicReportParameterType
    {
        String,
        Integer,
        Float,
        DateTime,
        Boolean
    }
}
