// Stand-in for Aspose.Email: namespaces the project imports with `using` but takes no type from. Each gets one internal
// marker so that the namespace exists; the real library's types there are not rebuilt.
namespace Aspose.Email.Tools
{
    internal static class NamespaceMarker
    {
    }
}

namespace Aspose.Email.Exchange
{
    internal static class NamespaceMarker
    {
    }
}

namespace Aspose.Email.Outlook
{
    internal static class NamespaceMarker
    {
    }
}

namespace Aspose.Email.Clients.Imap
{
    internal static class NamespaceMarker
    {
    }
}

namespace Aspose.Email.Clients.Pop3
{
    internal static class NamespaceMarker
    {
    }
}
