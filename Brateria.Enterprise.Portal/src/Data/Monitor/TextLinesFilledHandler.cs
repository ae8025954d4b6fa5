/*
 * Callback signature taking a server name and an untyped second argument.
 */
namespace Brateria.Enterprise.Portal.Data.Monitor
{
    public delegate void TextLinesFilledHandler(string serverName, object b);
}
