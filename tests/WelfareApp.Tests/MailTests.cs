/*
 * Each test starts the external smtp-server script on a free loopback port and waits until it
 * reports that it is listening. It then sends one message with two attachments and a Cc through
 * WSendMail and checks the maildir the server writes to. xUnit makes a new instance for each test,
 * so every test gets its own port, maildir and server process, and Dispose kills that process
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WelfareApp.Tests;

// Sends through the SMTP stand-in, started for each test on a free local port.
public class MailTests : IDisposable
{
    private readonly string maildir = Path.Combine(Scratch.Dir, "mail-" + Guid.NewGuid());
    private readonly string host;
    private readonly Process server;

    public MailTests()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // that the server process can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        host = "localhost:" + port;
        // The script's path is relative to the test build output folder, five levels up.
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/smtp-server");
        server = Process.Start(new ProcessStartInfo(script, $"{port} clerk@welfare.test secret {maildir}") { UseShellExecute = false, RedirectStandardOutput = true });
        // ReadLine blocks until the server prints its first line, so no mail is sent before it
        // accepts connections; any other first line fails the test here.
        Assert.StartsWith("listening", server.StandardOutput.ReadLine());
    }

    public void Dispose() => server.Kill();

    private string Send(string password)
    {
        var first = Path.Combine(Scratch.Dir, "first.txt");
        var second = Path.Combine(Scratch.Dir, "second.txt");
        File.WriteAllText(first, "one");
        File.WriteAllText(second, "two");
        // The two attachment paths go in as one comma-separated string, and the last argument is
        // the address the message is copied to (see the Cc assertion below).
        return new SelectFile().WSendMail("clerk@welfare.test", password, host, "client@welfare.test", "Invoice 7", "Please find the invoices attached.", first + "," + second, "office@welfare.test");
    }

    [Fact]
    public void SendsWithAttachmentsAndCc()
    {
        Assert.Equal("success", Send("secret"));
        // Assert.Single fails unless exactly one message landed in the maildir's new folder.
        var message = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(maildir, "new"))));
        Assert.Contains("Subject: Invoice 7", message);
        Assert.Contains("Please find the invoices attached.", message);
        Assert.Contains("To: client@welfare.test", message);
        Assert.Contains("Cc: office@welfare.test", message);
        Assert.Contains("filename=first.txt", message);
        Assert.Contains("filename=second.txt", message);
        // Rewriting an attached file after the send makes the test fail if the file can't be
        // written once WSendMail has returned.
        File.WriteAllText(Path.Combine(Scratch.Dir, "first.txt"), "the attachment is free once sent");
    }

    [Fact]
    public void ReturnsErrorOnWrongPassword()
    {
        // On a rejected login WSendMail returns the error text rather than "success", and the
        // server stores nothing.
        Assert.Contains("Authentication credentials invalid", Send("wrong"));
        Assert.Empty(Directory.GetFiles(Path.Combine(maildir, "new")));
    }
}
