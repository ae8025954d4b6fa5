/*
 * Sends one notification through OutgoingMailSender to a minimal SMTP server on a loopback
 * TcpListener and checks the message that arrives. ReceiveOne runs on a background task, answers
 * each client command and returns the DATA lines, which the test parses with MimeKit.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Aspose.Email;
using Brateria.Enterprise.Activities.MailNotification;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using MimeKit;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class MailNotificationTests
{
    [Fact]
    public void ANotificationReachesTheSmtpServer()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for the
        // settings.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = Task.Run(() => ReceiveOne(listener));
        var settings = new OutgoingMailSettings
        {
            ConnectionType = OutgoingMailTypes.Smtp, HostName = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port,
        };
        using var message = new MailMessage("scanner@brateria.test", "clerk@brateria.test", "Batch 42 processed", "3 documents imported");

        OutgoingMailSender.Send(settings, message, CancellationToken.None);

        // The wait caps the server task at 10 seconds, so a stuck session fails the test instead
        // of hanging it.
        Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
        var mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(received.Result)));
        Assert.Equal("Batch 42 processed", mail.Subject);
        Assert.Equal("clerk@brateria.test", mail.To.Mailboxes.Single().Address);
        Assert.Contains("3 documents imported", mail.TextBody ?? mail.HtmlBody);
        listener.Stop();
    }

    /// <summary>Plays the server side of one SMTP session and returns the message data.</summary>
    internal static string ReceiveOne(TcpListener listener)
    {
        using var client = listener.AcceptTcpClient();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        // The server greets first, because an SMTP client waits for the 220 line before it sends
        // EHLO.
        writer.WriteLine("220 localhost");
        var data = new StringBuilder();
        while (reader.ReadLine() is { } line)
        {
            var command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "DATA")
            {
                writer.WriteLine("354 go ahead");
                // Reads until the lone "." that ends the data and undoes dot-stuffing, so a line
                // sent as "..x" is kept as ".x". Each stored line gets its CRLF back.
                while (reader.ReadLine() is { } body && body != ".")
                    data.Append(body.StartsWith("..") ? body[1..] : body).Append("\r\n");
                writer.WriteLine("250 queued");
            }
            else if (command == "QUIT")
            {
                writer.WriteLine("221 bye");
                break;
            }
            else writer.WriteLine(command == "EHLO" ? "250 localhost" : "250 OK");
        }
        // If the client closes without QUIT, ReadLine returns null and whatever data arrived is
        // returned.
        return data.ToString();
    }
}
