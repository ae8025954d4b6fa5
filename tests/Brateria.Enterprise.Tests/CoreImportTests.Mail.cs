using System.Text.RegularExpressions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using MimeKit;
using Xunit;

namespace Brateria.Enterprise.Tests;

public partial class CoreImportTests
{
    /// <summary>A mail in a folder of the Aspose.Email stand-in's local mailbox (a folder a mail folder, an .eml a message).</summary>
    private void WriteMail(string folder, string id, string subject, string? pdfText)
    {
        var body = new BodyBuilder { TextBody = "Kind regards" };
        if (pdfText != null)
        {
            body.Attachments.Add("invoice.pdf", File.ReadAllBytes(TestPdf.Write(Path.Combine(_root, id + ".pdf"), pdfText)));
        }
        var mail = new MimeMessage { Subject = subject, MessageId = id + "@supplier.test", Date = DateTimeOffset.Now, Body = body.ToMessageBody() };
        mail.From.Add(new MailboxAddress("Supplier", "billing@supplier.test"));
        mail.To.Add(new MailboxAddress("Invoices", "invoices@brateria.test"));
        Directory.CreateDirectory(folder);
        mail.WriteTo(Path.Combine(folder, id + ".eml"));
    }

    [Fact]
    public void ThePollImportsTheMailsOfAnExchangeAccountRunsTheirAttachmentsThroughTheWorkflowAndLogsThem()
    {
        // The sample's account as an Exchange account on EWS (Basic, the <Default> folder, now recursive) whose host, <root>/In,
        // is the stand-in's local mailbox; its "Delete source" completion deletes mails on success as it deletes files.
        var inbox = Path.Combine(In, "Inbox");
        WriteMail(inbox, "mail-1", "Invoice April", "Invoice no. 2025-0417");
        WriteMail(inbox, "mail-2", "Question", null);
        WriteMail(Path.Combine(inbox, "Archive"), "mail-3", "Invoice May", "Invoice no. 2025-0518");
        ActivateSampleProject();
        var ocf = Path.Combine(ProjectFolder, "Sample.ocf");
        var project = File.ReadAllText(ocf).Replace("<AccountType>3</AccountType>", "<AccountType>2</AccountType>")
            .Replace("<ImportRecursive>False</ImportRecursive>", "<ImportRecursive>True</ImportRecursive>");
        // The mailbox user signs in with the service's own Windows identity, so it needs no user name and password.
        project = Regex.Replace(project, @"(<MailAccountUser>\s*<Enabled>True</Enabled>\s*<IsWindowsAuthentication>)False", "${1}True");
        File.WriteAllText(ocf, Regex.Replace(project, @"(<FinalizeLogicFile>2</FinalizeLogicFile>\s*<FinalizeLogicMail>)0", "${1}2"));
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);

        // As the poll runs an Exchange account: a connector of the account's protocol for each enabled mailbox user.
        var account = Assert.Single(CoreSettings.AccountList);
        MailConnectorFactory.Create(account, importer, false, new Messages(messages), CancellationToken.None)
            .Import(account, 0, true, "", new List<ImportedObject>());

        // The attachments were extracted and exported, the subfolder's too; the plain mail has only itself to offer the
        // workflow ("Attachments only"), misses its InvoiceNumber and stays in the mailbox, as the error completion keeps it.
        Assert.True(Directory.Exists(Out), string.Join("\n", messages));
        Assert.Equal(new[] { "2025-0417.xml", "2025-0518.xml" }, Directory.GetFiles(Out).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { "mail-2.eml" }, Directory.GetFiles(inbox, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        using var db = new SqlDbContext { ConnString = _connection };
        Assert.Empty(db.Processes);
        Assert.Equal(new[] { "<mail-1@supplier.test>", "<mail-2@supplier.test>", "<mail-3@supplier.test>" },
            db.ImportedObjects.Select(o => o.Name).Order());
        Assert.Equal(new[] { ".pdf", ".pdf" }, db.Attachments.Select(a => a.AttachmentName));
        var steps = db.StatsProcesses.OrderBy(p => p.ProcessTagDescription).Select(p =>
            db.StatsProcessSteps.Where(s => s.StatsProcessId == p.Id).OrderBy(s => s.ActivityIndex).Select(s => s.ActivityName).ToList()).ToList();
        Assert.Equal(new[] { "RuleMatching", "StartProcess", "Extraction", "Export" }, steps[0]);
        Assert.Equal(new[] { "RuleMatching", "StartProcess", "Extraction", "Export" }, steps[1]);
        Assert.Equal(new[] { "RuleMatching", "StartProcess", "Extraction" }, steps[2]);
    }
}
