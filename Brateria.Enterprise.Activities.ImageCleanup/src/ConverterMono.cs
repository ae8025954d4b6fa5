/*
 * Declares an empty class in the image cleanup namespace.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup
{
    public class ConverterMono
    { 


    }

}
