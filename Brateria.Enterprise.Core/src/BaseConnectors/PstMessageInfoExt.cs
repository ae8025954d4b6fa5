/*
 * Pairs a PST message handle with the name of the mail folder it came from; both stay settable.
 */
using Aspose.Email.Storage.Pst;

namespace Brateria.Enterprise.Core.BaseConnectors;

internal class PstMessageInfoExt
{
    public PstMessageInfoExt(string mailFolder, IPstMessageInfo info)
    {
        Info = info;
        MailFolder = mailFolder;
    }

    public string MailFolder { get; set; }

    public IPstMessageInfo Info { get; set; }
}
