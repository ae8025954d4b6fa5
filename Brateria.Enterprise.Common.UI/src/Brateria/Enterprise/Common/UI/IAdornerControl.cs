/*
 * Declares a control with settable X and Y positions as doubles.
 */
namespace Brateria.Enterprise.Common.UI
{
    public interface IAdornerControl
    {
        double X{get;set;}
        double Y{get;set;}
    }
}
