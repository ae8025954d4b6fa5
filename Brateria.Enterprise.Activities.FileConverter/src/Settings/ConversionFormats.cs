/*
 * Target formats for conversion. None is 3, not 0.
 */
namespace Brateria.Enterprise.Activities.FileConverter.Settings
{
	public enum ConversionFormats
	{
		Pdf = 0, 
		Tif = 1, 
		Csv = 2, 
		None = 3, 
		Jpeg = 4,
		Script = 5,  
	}
}
