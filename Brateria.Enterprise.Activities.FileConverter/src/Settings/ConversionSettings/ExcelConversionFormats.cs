/*
 * Excel output formats. The implicit values are None 0, Csv 1 and Txt 2.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings
{
	[Serializable]
	public enum ExcelConversionFormats
	{
		None,
		Csv,
		Txt
	}

}
