/*
 * Drives FileSystemConnector's protected steps for storing mail attachments and saving a message,
 * through a small subclass that exposes them. The first test writes a real .eml with MimeKit and
 * loads it with Aspose.Email. It registers an account in the static CoreSettings.AccountList and
 * gives the batch a working folder before StoreAttachments runs. The second test saves one message
 * as MHTML and reloads it. The class is in the "environment" collection, so xUnit does not run it
 * in parallel with the other classes of that collection that share this static state.
 */
using Aspose.Email;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Settings;
using MimeKit;
using Xunit;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class MailAttachmentStoreTests
{
    /// <summary>Reaches the connector's protected StoreAttachments, the step a FileSystem import of an .eml takes.</summary>
    private sealed class Connector : FileSystemConnector
    {
        /// <summary>
        /// The base constructor gets null, true, a fresh progress sink and a token that is never
        /// cancelled.
        /// </summary>
        public Connector() : base(null, true, new Progress<ProgressMessage>(), CancellationToken.None) { }
        /// <summary>
        /// The attachment type comes from the batch's own account, so the Regular setting made in
        /// the test decides how attachments are stored.
        /// </summary>
        public void Store(MailMessage m, ImportInfo info, BaseDocumentProcess b) => StoreAttachments(m, info, b, b.AccountSettings.AttachmentType);
        /// <summary>
        /// The file name is passed without an extension; the MHTML test expects ".mhtml" to be
        /// added.
        /// </summary>
        public void Save(MailMessage m, SaveOptions options, string fileName) => SaveMessageToPath(m, options, fileName);
    }

    [Fact]
    public void AnEmlWithTwoAttachmentsHasBothSavedInTheAttachmentWorkingFolder()
    {
        var folder = TestPdf.NewFolder();
        var pdf = TestPdf.Write(Path.Combine(folder, "source.pdf"), "Factuur 2024-0042");
        var builder = new BodyBuilder { TextBody = "See attachments" };
        builder.Attachments.Add("invoice.pdf", File.ReadAllBytes(pdf));
        builder.Attachments.Add("notes.txt", System.Text.Encoding.UTF8.GetBytes("pay within 30 days"));
        var mime = new MimeMessage { Subject = "Invoice", MessageId = "abcd1234@test", Body = builder.ToMessageBody() };
        mime.From.Add(new MailboxAddress("Sender", "sender@example.com"));
        mime.To.Add(new MailboxAddress("Inbox", "inbox@example.com"));
        var eml = Path.Combine(folder, "mail.eml");
        mime.WriteTo(eml);

        var account = new BaseAccountSettings { Id = Guid.NewGuid(), AttachmentType = MailAttachmentTypes.Regular };
        // AccountList is static and may still be null in a fresh run; ??= creates it once and
        // keeps any accounts added before.
        CoreSettings.AccountList ??= new List<BaseAccountSettings>();
        CoreSettings.AccountList.Add(account);
        var batch = new BaseDocumentProcess { AccountSettings = account };
        // The working folder must exist before storing, since every stored file is later checked
        // to lie under AttachmentWorkingFolder.
        batch.GenerateWorkingFolder(Path.Combine(folder, "work"), "Account", "1");
        var info = new ImportInfo(ImportObjectTypes.FileMsg);
        var message = MailMessage.Load(eml, new EmlLoadOptions());
        batch.CurrentMessage = message;

        new Connector().Store(message, info, batch);

        Assert.Equal("Invoice", message.Subject);
        // Both attachments come out in the order they were added to the MIME body, with their
        // original names, in RootAttachmentNames and in the child entries alike.
        Assert.Equal(new[] { "invoice.pdf", "notes.txt" }, info.RootAttachmentNames);
        Assert.Equal(new[] { "invoice.pdf", "notes.txt" }, info.Children.Select(c => c.OriginalFileName));
        // A byte-for-byte comparison shows the PDF is stored as it was sent.
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(info.Children[0].StoredFullName));
        Assert.Equal("pay within 30 days", File.ReadAllText(info.Children[1].StoredFullName));
        Assert.All(info.Children, c => Assert.StartsWith(batch.AttachmentWorkingFolder, c.StoredFullName));
    }

    [Fact]
    public void AnEmbeddedMessageSavedAsMhtmlIsWrittenToItsMhtmlFile()
    {
        var path = Path.Combine(TestPdf.NewFolder(), "1");
        var message = new MailMessage("sender@example.com", "inbox@example.com", "Forwarded invoice", "See the invoice");

        // The options SaveMessageFileEmbedded passes for the content setting MHTML.
        new Connector().Save(message, new MhtSaveOptions { MailMessageSaveType = MailMessageSaveType.MHtmlFormat, PreserveOriginalBoundaries = true, PreserveOriginalDate = true }, path);

        // Loading the ".mhtml" file and reading its subject shows the save produced a message
        // Aspose.Email can open again.
        Assert.Equal("Forwarded invoice", MailMessage.Load(path + ".mhtml").Subject);
    }
}
