/*
 * These tests sign PDFs made by Scratch.MakePdf with one self-signed certificate, created for the
 * whole class and placed in Mono's stores under Scratch.Dir. They check each output's page count
 * through WPDFReadPages and its signature through the pdfsig tool. The tests share that
 * certificate and its store entry, which is safe only because Scratch turns off parallel test
 * runs. ReportsMissingCertificate takes the certificate out of the store and puts it back in a
 * finally block, so later tests still find it.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace WelfareApp.Tests;

public class SigningTests
{
    /// <summary>
    /// As a static readonly field, it is created once, on first use of the class, and shared by
    /// every test.
    /// </summary>
    private static readonly X509Certificate2 Signer = MakeSigner();

    // A self-signed certificate with its key, put where the library finds it under Mono.
    private static X509Certificate2 MakeSigner()
    {
        // Reading Scratch.Dir runs Scratch's static constructor first, so XDG_CONFIG_HOME is
        // already set when openssl and certmgr start, and they inherit it.
        var key = Path.Combine(Scratch.Dir, "signer");
        // The subject CN Test_Signer is what AssertSigned looks for in the pdfsig report; -nodes
        // leaves the key file unencrypted.
        Scratch.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=Test_Signer -days 30 -keyout {key}.key -out {key}.pem");
        // The password pw given here must match the -p pw passed to certmgr on the next line.
        Scratch.Run("openssl", $"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:pw -inkey {key}.key -in {key}.pem -out {key}.pfx");
        Scratch.Run("certmgr", $"-importKey -c -p pw My {key}.pfx");
        // Only the certificate is loaded from the PEM file; the X509Store constructor used next
        // opens the current user's My store.
        var certificate = new X509Certificate2(key + ".pem");
        var store = new X509Store(StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        store.Close();
        return certificate;
    }

    private static void AssertSigned(string file, string pages)
    {
        Assert.Equal(pages, new SelectFile().WPDFReadPages(file));
        var report = Scratch.Run("pdfsig", file);
        Assert.Contains("Signature is Valid", report);
        Assert.Contains("Test_Signer", report);
    }

    [Fact]
    public void ReportsRegistered()
    {
        Assert.True(new SelectFile().WIsDllReg());
    }

    [Fact]
    public void ReadsPageCount()
    {
        Assert.Equal("6", new SelectFile().WPDFReadPages(Scratch.MakePdf("six.pdf", 6)));
    }

    [Fact]
    public void SignsEachInvoiceOfTwoPages()
    {
        var src = Scratch.MakePdf("invoices.pdf", 6);
        var targ = Path.Combine(Scratch.Dir, "signed.pdf");
        // Passing an empty serial makes WSignature pick the certificate and return its serial. Six
        // pages in 3 parts of 2 give signedpage1.pdf to signedpage3.pdf, each named from targ's
        // base name.
        var serial = new SelectFile().WSignature(src, targ, "-1", "-1", "-1", "-1", "Approved", "Accounts", "Office", "", "3", Path.Combine(Scratch.Dir, "parts"), "2");
        Assert.Equal(Signer.SerialNumber, serial);
        for (int part = 1; part <= 3; part++)
        {
            AssertSigned(Path.Combine(Scratch.Dir, "signedpage" + part + ".pdf"), "2");
        }
    }

    [Fact]
    public void SignsWholeFileWithOnePart()
    {
        var src = Scratch.MakePdf("whole.pdf", 6);
        var targ = Path.Combine(Scratch.Dir, "whole-signed.pdf");
        // With a single part of all six pages, the signed result is written to targ itself.
        new SelectFile().WSignature(src, targ, "-1", "-1", "-1", "-1", "", "", "", Signer.SerialNumber, "1", Path.Combine(Scratch.Dir, "whole"), "6");
        AssertSigned(targ, "6");
    }

    [Fact]
    public void OldVariantSignsEachPage()
    {
        var src = Scratch.MakePdf("pages.pdf", 3);
        var targ = Path.Combine(Scratch.Dir, "old.pdf");
        var rootf = Directory.CreateDirectory(Path.Combine(Scratch.Dir, "old")).FullName;
        File.Copy(src, Path.Combine(rootf, "page1.pdf")); // left by an earlier run
        // Explicit numbers replace the -1 used elsewhere, and the run must go ahead with page1.pdf
        // already in rootf; three one-page parts give oldpage1.pdf to oldpage3.pdf.
        new SelectFile().WSignatureOld(src, targ, "10", "200", "10", "60", "Approved", "", "", "", "3", rootf, "1");
        for (int page = 1; page <= 3; page++)
        {
            AssertSigned(Path.Combine(Scratch.Dir, "oldpage" + page + ".pdf"), "1");
        }
    }

    [Fact]
    public void OldVariantSignsEachInvoice()
    {
        var src = Scratch.MakePdf("old-invoices.pdf", 4);
        var targ = Path.Combine(Scratch.Dir, "old-invoices-signed.pdf");
        new SelectFile().WSignatureOld(src, targ, "-1", "-1", "-1", "-1", "Approved", "", "", "", "2", Path.Combine(Scratch.Dir, "old-invoices"), "2");
        for (int part = 1; part <= 2; part++)
        {
            // The old variant names parts with "page1" before the part number, so part 2 gives
            // old-invoices-signedpage12.pdf.
            AssertSigned(Path.Combine(Scratch.Dir, "old-invoices-signedpage1" + part + ".pdf"), "2");
        }
    }

    [Fact]
    public void ReportsMissingCertificate()
    {
        var store = new X509Store(StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(Signer);
        try
        {
            var src = Scratch.MakePdf("unsigned.pdf", 2);
            // With no certificate in the store, WSignature returns this message instead of a
            // serial; src serves as both source and target.
            Assert.Equal("Certificate not found", new SelectFile().WSignature(src, src, "-1", "-1", "-1", "-1", "", "", "", "", "1", Path.Combine(Scratch.Dir, "none"), "2"));
        }
        finally
        {
            store.Add(Signer);
        }
    }
}
