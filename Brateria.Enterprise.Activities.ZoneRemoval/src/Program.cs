/*
 * The Main entry point is empty, so running this assembly does no work.
 */
namespace Brateria.Enterprise.Activities.ZoneRemoval
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
