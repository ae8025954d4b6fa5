using Aspose.Email;
using Aspose.Email.Exchange;
using Aspose.Email.Mapi;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
///     Base class for mail importing (basis for classes like ExchangeConnector, etc).
/// </summary>
public abstract partial class BaseMailConnector : BaseConnector
{
    private readonly object _thisLock = new();

    /// <summary>
    ///     Constructor for a MailConnector object.
    /// </summary>
    /// <param name="imp">The importer.</param>
    /// <param name="isTest">Whether this is a test run.</param>
    /// <param name="progress">IProgress&lt;ProgressMessage&gt; object for progress reporting.</param>
    /// <param name="ct">CancellationToken object for cancellation support.</param>
    public BaseMailConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress,
        CancellationToken ct) : base(imp, isTest, progress, ct)
    {
        if (!isTest)
        {
            ReportDataHandler = new ReportDataHandler(BaseFieldPop, progress, ct);
        }
    }

    public abstract void Import(BaseAccountSettings account, int userIndex, bool includeRuleMatching,
        string testWrkFolder, List<ImportedObject> corrupedImports);

    /// <summary>
    ///     Removes empty parent folders for all accounts. Note: you can change the global settings Imp.BaseSettings.MailAccounts.
    /// </summary>
    public virtual void RemoveEmptyParentFolders()
    {
    }

    /// <summary>
    ///     Performs a rollback: remove process and sets email object back to 'unread'
    /// </summary>
    /// <param name="docProcess">DocumentProcess object.</param>
    /// <param name="removeProcess">Removes the object from the process table, but not the version table.</param>
    public override void RollBackProcess(BaseDocumentProcess docProcess, bool removeProcess = true)
    {
        // Audit items return before anything else, so they are not moved, their process record is
        // kept and the base rollback is skipped.
        if (docProcess.Info.ObjectType == ImportObjectTypes.Audit)
        {
            return;
        }

        //In circumstance where mailmatching is enabled and the object is moved   there is a need to move it back, to his original "locatie". 
        if (!string.IsNullOrWhiteSpace(docProcess.ProcessingMailFolder))
        {
            var account = docProcess.AccountSettings;
            // Only Exchange accounts move the message back; other account types skip the move, but
            // their process record is still removed.
            switch (account.AccountType)
            {
                case AccountTypes.Exchange:
                    var importer = MailConnectorFactory.Create(account, null, false, null, CancellationToken.None);
                    // The user must match on both UserName and MailboxFilled; FindIndex gives -1
                    // when none does.
                    var userIndex = account.MailAccountUsers.FindIndex(p =>
                        p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) &&
                        p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
                    // The move runs in reverse, from ProcessingMailFolder back to SrcMailFolder.
                    importer.MoveMessageManualAction(docProcess, account, userIndex, docProcess.UniqueUri,
                        docProcess.ProcessingMailFolder, docProcess.SrcMailFolder, docProcess.ProcessId, true);

                    break;
            }
        }

        if (removeProcess)
        {
            // A separate handler is built here because the constructor sets ReportDataHandler only
            // outside test runs.
            var repHandler = new ReportDataHandler(null, null, CancellationToken.None);
            repHandler.RemoveProcess(docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings);
        }

        // The base rollback runs last, after the folder move and the process removal.
        base.RollBackProcess(docProcess, removeProcess);
    }
}
