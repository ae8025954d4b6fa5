/*
 * Names three ways a cleanup can run: internal, command line, or predefined.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum CleanupProcess
    {
        Internal,
        CommandLine,
        Predefined
    }
}
