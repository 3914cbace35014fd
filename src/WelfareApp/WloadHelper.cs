/*
 * Wraps Windows Forms pickers for files, folders, colours and fonts, sends SMTP mail with
 * attachments, and splits and digitally signs PDF files with a certificate the user picks. Both
 * signature methods follow the same path. They store the source path, target path and the reason,
 * contact and location texts in fields. They split the source into files under rootf and apply any
 * rectangle coordinates that are not -1. They pick a certificate from the current user's store,
 * then set src_ and targ_ before each call to SignWithThisCert. SignWithThisCert reads those
 * fields, so they must be assigned before it runs.
 */
namespace WelfareApp;

using System;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

public class SelectFile
{
    public OpenFileDialog ofd = new OpenFileDialog();
    public FolderBrowserDialog ObjF = new FolderBrowserDialog();
    public FontDialog objfont = new FontDialog();
    public ColorDialog objcolor = new ColorDialog();
    private MailMessage msgobj;
    /// <summary>
    /// Default signature rectangle corners in PDF points: lower-left (320, 42) and upper-right
    /// (500, 80). Because these are fields, a coordinate set by one signing call stays in place for
    /// later calls that pass -1.
    /// </summary>
    private int xpos = 320;
    private int x1pos = 500;
    private int ypos = 42;
    private int y1pos = 80;

    private string src_;
    private string targ_;
    private string targnew_;
    private string Reasontext;
    private string Contacttext;
    private string Locationtext;

    public bool WIsDllReg()
    {
        return true;
    }

    /// <summary>
    /// Shows the single-file picker only when def is empty; any other value is returned unchanged
    /// without a dialog. If the dialog is cancelled, FileName is whatever the shared dialog last
    /// held, which starts as an empty string.
    /// </summary>
    public string WOpenFile(string def)
    {
        ofd.Multiselect = false;
        ofd.Filter = "Allfiles(*.*)|*.*";

        if (def == "")
        {
            ofd.ShowDialog();
            return ofd.FileName;
        }
        else
        {
            return def;
        }
    }

    public string WOFile()
    {
        string def = "";
        ofd.Multiselect = false;
        ofd.Filter = "Allfiles(*.*)|*.*";

        if (def == "")
        {
            ofd.ShowDialog();
            return ofd.FileName;
        }
        else
        {
            return def + "Error";
        }
    }

    public string WOpenFolder(string def)
    {
        // def is cleared on entry, so the folder dialog is always shown and its SelectedPath is
        // returned.
        def = "";
        if (def == "")
        {
            ObjF.ShowDialog();
            return ObjF.SelectedPath;
        }
        else
        {
            return def;
        }
    }

    /// <summary>
    /// Each component is returned as a decimal string, for example "255" for full red, and reflects
    /// the dialog's colour whether or not the user confirmed.
    /// </summary>
    public void WOpenColor(out string R, out string G, out string B)
    {
        objcolor.ShowDialog();
        R = objcolor.Color.R.ToString();
        G = objcolor.Color.G.ToString();
        B = objcolor.Color.B.ToString();
    }

    /// <summary>
    /// fontstyle is the FontStyle enum text, such as "Bold, Italic", and fontsize is the em size in
    /// points formatted as a string.
    /// </summary>
    public void WOpenFont(out string fntname, out string fontstyle, out string fontsize)
    {
        objfont.ShowDialog();
        fntname = objfont.Font.FontFamily.Name;
        fontstyle = objfont.Font.Style.ToString();
        fontsize = objfont.Font.Size.ToString();
    }

    /// <summary>
    /// prthst must hold "host:port", for example "host:587", otherwise indexing the split or
    /// converting the port throws before the try block. uid serves as both the login name and the
    /// sender address. file is a comma-separated list of attachment paths, and an empty string adds
    /// none. Send errors come back as the exception text; otherwise the method returns "success".
    /// </summary>
    public string WSendMail(string uid, string psw, string prthst, string toid, string sub, string bd, string file, string ccto)
    {
        var clnt = new SmtpClient();
        clnt.Credentials = new System.Net.NetworkCredential(uid, psw);
        var hostAndPort = prthst.Split(':');
        clnt.Host = hostAndPort[0];
        clnt.Port = Convert.ToInt32(hostAndPort[1]);
        clnt.EnableSsl = true;
        msgobj = new MailMessage();
        msgobj.From = new MailAddress(uid, uid, System.Text.Encoding.UTF8);
        msgobj.To.Add(toid);
        msgobj.Subject = sub;
        msgobj.Body = bd;
        if (ccto.Length > 0)
        {
            msgobj.CC.Add(new MailAddress(ccto));
        }
        var fl = file.Split(',');
        // Splitting an empty string still yields one empty element, so this length check is what
        // stops an attachment from being built from "".
        if (file.Length > 0)
        {
            foreach (string filenm in fl)
            {
                if (filenm != null)
                {
                    var attachment = new Attachment(filenm);
                    msgobj.Attachments.Add(attachment);
                }
            }
        }
        try
        {
            msgobj.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
            clnt.Send(msgobj);
        }
        catch (Exception ex)
        {
            return ex.ToString();
        }
        finally
        {
            // Disposing the attachments releases the file handles they opened, whether or not
            // sending succeeded.
            msgobj.Attachments.Dispose();
        }
        return "success";
    }

    /// <summary>
    /// Returns the page count as a string, for example "12".
    /// </summary>
    public string WPDFReadPages(string filename)
    {
        using (var reader = new PdfReader(filename))
        {
            int totalPage = reader.NumberOfPages;
            reader.Close();
            return totalPage.ToString();
        }
    }

    /// <summary>
    /// Deletes rootf and everything under it, then recreates it empty, so earlier split files are
    /// gone before new ones are written. When pgn is above 1 and differs from the document's page
    /// count, the file is cut into chunks of npagesIninv pages. When pgn equals the page count,
    /// each page goes to its own file. When pgn is 1 or less, nothing is split and the source is
    /// signed directly.
    /// </summary>
    public string WSignatureOld(string src, string targ, string X, string X1, string Y, string Y1, string Reasontext, string Contacttext, string Locationtext, string sno, string pgns, string rootf, string npagesIninv)
    {
        src_ = src;
        targ_ = targ;
        targnew_ = targ;
        if (Directory.Exists(rootf))
        {
            Directory.Delete(rootf, true);
        }
        if (!Directory.Exists(rootf))
        {
            Directory.CreateDirectory(rootf);
        }
        
        this.Reasontext = Reasontext;
        this.Contacttext = Contacttext;
        this.Locationtext = Locationtext;

        var reader = new PdfReader(src);
        int ctr = 0;
        string srct = src;
        int pgn = Convert.ToInt32(pgns);
        int st = 1;
        int startPage = 1;
        int rangeToSel = Convert.ToInt32(npagesIninv);
        if (pgn > 1)
        {
            if (reader.NumberOfPages != pgn)
            {
                for (int j = 1; j <= 1; j++)
                {
                    st = 1;
                    startPage = 1;
                    ctr = 0;
                    // st counts pages in the current chunk, and a file is written each time it
                    // reaches rangeToSel. With 5 pages and rangeToSel 2, pages 1-2 go to
                    // page11.pdf and pages 3-4 to page12.pdf: j and ctr are joined as text. Page 5
                    // never fills a chunk, so it is not written.
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        if (rangeToSel == st)
                        {
                            ctr++;
                            srct = rootf + "\\page" + j + ctr + ".pdf";
                            Splitpdf(src, srct, startPage, rangeToSel);
                            startPage = startPage + rangeToSel;
                            st = 0;
                        }
                        st++;
                    }
                }
            }
            else
            {
                for (int j = 0; j < pgn; j++)
                {
                    ctr++;
                    srct = rootf + "\\page" + ctr + ".pdf";
                    SplitAndSaveInterval(src, srct, ctr);
                }
            }
        }
        if (Convert.ToInt32(X) != -1) { xpos = Convert.ToInt32(X); }
        if (Convert.ToInt32(X1) != -1) { x1pos = Convert.ToInt32(X1); }
        if (Convert.ToInt32(Y) != -1) { ypos = Convert.ToInt32(Y); }
        if (Convert.ToInt32(Y1) != -1) { y1pos = Convert.ToInt32(Y1); }
        var store = new X509Store(StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2 certificate = null;
        X509Certificate2Collection FilteredCertificates = null;
        // The store is re-collected with any certificate whose serial matches sno moved to the end
        // of the list shown in the picker. Either way, the user's choice in the dialog decides the
        // certificate used.
        if (sno.Trim().Length > 0)
        {
            var Currentcollection = store.Certificates;
            var collection = new X509Certificate2Collection();
            var collectionFinal = new X509Certificate2Collection();
            foreach (var item in Currentcollection)
            {
                if (item.SerialNumber != sno)
                {
                    collection.Add(item);
                }
                else { certificate = item; }
            }
            foreach (X509Certificate2 x509 in collection)
            {
                collectionFinal.Add(x509);
            }
            if (certificate != null) { collectionFinal.Add(certificate); }
            FilteredCertificates = X509Certificate2UI.SelectFromCollection(collectionFinal, "Select Certificate", "Select a certificate from the following list", X509SelectionFlag.SingleSelection);
        }
        else
        {
            FilteredCertificates = X509Certificate2UI.SelectFromCollection(store.Certificates, "Select Certifi", "Select a certificate from the following list", X509SelectionFlag.SingleSelection);
        }
        // An empty selection, for example when the dialog is cancelled, ends the call with
        // "Certificate not found" before any file is signed.
        if (FilteredCertificates.Count > 0)
        {
            certificate = FilteredCertificates[0];
        }
        else
        {
            return "Certificate not found";
        }
        string sernum = certificate.SerialNumber;

        string filename_ = src_;
        filename_ = filename_.Replace(".pdf", "");
       
            if (pgn > 1)
            {
            if (reader.NumberOfPages != pgn)
            {
                for (int j = 1; j <= 1; j++)
                {
                    // Reads rootf\page1i.pdf for i from 1 to pgn and writes the target name with
                    // ".pdf" removed plus "page1i.pdf", matching the names produced by the split
                    // above.
                    for (int i = 1; i <= pgn; i++)
                    {
                        src_ = rootf + "\\page" + j + i + ".pdf";
                        filename_ = targnew_;
                        filename_ = filename_.Replace(".pdf", "");
                        targ_ = filename_ + "page" + j + i + ".pdf";
                        SignWithThisCert(certificate, i, -1);
                    }
                }
            }
            else
            {
                for (int j = 1; j <= pgn; j++)
                {
                    src_ = rootf + "\\page" + j + ".pdf";
                    filename_ = targnew_;
                    filename_ = filename_.Replace(".pdf", "");
                    targ_ = filename_ + "page" + j + ".pdf";
                    SignWithThisCert(certificate, j, -1);
                }
            }
            return sernum;
        }
        else
        {
            // In the unsplit case, src_ and targ_ still hold the original paths, and the signer's
            // serial number is returned from SignWithThisCert.
            return SignWithThisCert(certificate, reader.NumberOfPages, -1);
        }
    }

    /// <summary>
    /// Unlike WSignatureOld, this keeps existing contents of rootf and, when pgn is above 1, always
    /// writes pgn chunks of npagesIninv pages each. With pgn 3 and npagesIninv 2, pages 1-2, 3-4
    /// and 5-6 go to page1.pdf, page2.pdf and page3.pdf. The source then needs at least pgn ×
    /// npagesIninv pages, since Splitpdf imports each page number in the range.
    /// </summary>
    public string WSignature(string src, string targ, string X, string X1, string Y, string Y1, string Reasontext, string Contacttext, string Locationtext, string sno, string pgns, string rootf, string npagesIninv)
    {
        src_ = src;
        targ_ = targ;
        targnew_ = targ;
        if (!Directory.Exists(rootf))
        {
            Directory.CreateDirectory(rootf);
        }
        this.Reasontext = Reasontext;
        this.Contacttext = Contacttext;
        this.Locationtext = Locationtext;

        var reader = new PdfReader(src);
        int ctr = 0;
        string srct = src;
        int pgn = Convert.ToInt32(pgns);
        int st = 1;
        int rangeToSel = Convert.ToInt32(npagesIninv);
        if (pgn > 1)
        {
            for (int j = 0; j < pgn; j++)
            {
                ctr++;
                srct = rootf + "\\page" + ctr + ".pdf";
                Splitpdf(src, srct, st, rangeToSel);
                st = st + rangeToSel;
            }
        }
        else
        {
            ctr++;
            srct = rootf + "\\page" + ctr + ".pdf";
            // With pgn at 1 or less, only page 1 is copied to rootf\page1.pdf. The signing branch
            // below signs the original source instead of that copy.
            SplitAndSaveInterval(src, srct, ctr);
        }
        if (Convert.ToInt32(X) != -1) {xpos = Convert.ToInt32(X);}
        if (Convert.ToInt32(X1) != -1) {x1pos = Convert.ToInt32(X1);}
        if (Convert.ToInt32(Y) != -1) {ypos = Convert.ToInt32(Y);}
        if (Convert.ToInt32(Y1) != -1) {y1pos = Convert.ToInt32(Y1);}
        var store = new X509Store(StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2 certificate = null;
        X509Certificate2Collection FilteredCertificates = null;
        if (sno.Trim().Length > 0)
        {
            var Currentcollection = store.Certificates;
            var collection = new X509Certificate2Collection();
            var collectionFinal = new X509Certificate2Collection();
            foreach (var item in Currentcollection)
            {
                if (item.SerialNumber != sno)
                {
                    collection.Add(item);
                }
                else{certificate=item;}
            }
            foreach(X509Certificate2 x509 in collection)
            {
                collectionFinal.Add(x509);
            }
            if (certificate != null) {collectionFinal.Add(certificate);}
            FilteredCertificates = X509Certificate2UI.SelectFromCollection(collectionFinal, "Select Certificate", "Select a certificate from the following list", X509SelectionFlag.SingleSelection);
        }
        else
        {
            FilteredCertificates = X509Certificate2UI.SelectFromCollection(store.Certificates, "Select Certifi", "Select a certificate from the following list", X509SelectionFlag.SingleSelection);
        }
        if (FilteredCertificates.Count > 0)
        {
            certificate = FilteredCertificates[0];
        }
        else
        {
            return "Certificate not found";
        }
        string sernum = certificate.SerialNumber;
        
        string filename_ = src_;
        filename_ = filename_.Replace(".pdf", "");
        // Each chunk's target is the target path without ".pdf" followed by "pageN.pdf". With targ
        // "C:\out\inv.pdf", the first chunk is written to "C:\out\invpage1.pdf".
        int i = 1;
        if (pgn > 1)
        {
            for (int j = 0; j < pgn; j++)
            {
                src_ = rootf + "\\page" + i + ".pdf";
                filename_ = targnew_;
                filename_ = filename_.Replace(".pdf", "");
                targ_ = filename_ + "page" + i + ".pdf";
                SignWithThisCert(certificate, i, -1);
                i++;
            }
            return sernum;
        }
        else
        {
            return SignWithThisCert(certificate, reader.NumberOfPages, -1);
        }
    }
    
    /// <summary>
    /// Signs src_ into targ_ with a detached CMS signature using SHA-256 over a chain made only of
    /// the chosen certificate, with no CRL, OCSP or timestamp. The visible box uses the rectangle
    /// fields and is placed on the document's last page, whatever pgn is.
    /// </summary>
    private string SignWithThisCert(X509Certificate2 cert, int pgn, int P)
    {
        var parser = new X509CertificateParser();
        var chain = new Org.BouncyCastle.X509.X509Certificate[] { parser.ReadCertificate(cert.RawData) };
        var pks = new X509Certificate2Signature(cert, DigestAlgorithms.SHA256);
        var reader = new PdfReader(src_);
        var fs = new FileStream(targ_, FileMode.Create);
        // The null character as PDF version keeps the source's own version in the stamped output.
        var stamper = PdfStamper.CreateSignature(reader, fs, '\0');
        if (P != -1)
        {
            pgn = reader.NumberOfPages;
        }
        var appearance = stamper.SignatureAppearance;
        appearance.Acro6Layers = false;
        if (Reasontext.Trim().Length > 0)
        {
            appearance.Reason = Reasontext;
        }
        if (Locationtext.Trim().Length > 0)
        {
            appearance.Location = Locationtext;
        }
        // When a contact is given it overrides the Reason set above with the trimmed reason, a
        // line break and "Contact : " followed by the contact, so reason and contact appear
        // together.
        if (Contacttext.Trim().Length > 0)
        {
            appearance.Reason = Reasontext.Trim() + Environment.NewLine + "Contact : " + Contacttext;
        }
        int totlPg = reader.NumberOfPages;
        appearance.SetVisibleSignature(new Rectangle(xpos, ypos, x1pos, y1pos), totlPg, "sig");
        appearance.GetAppearance();
        appearance.GetLayer(2);
        var fnt = FontFactory.GetFont(FontFactory.HELVETICA, 7f, Font.NORMAL);
        appearance.Layer2Font = fnt;
        string subj = cert.Subject;
        subj = subj.Split(',')[0];
        subj = subj.Replace("CN=", "");
        // This replaces the value parsed from the .NET subject string above. Only the CN read from
        // the BouncyCastle certificate reaches the drawn text, and a missing CN is drawn as an
        // empty string.
        subj = CertificateInfo.GetSubjectFields(chain[0]).GetField("CN");
            
        // Draws a diagonal line and the signer's CN at (47, 20) in 6-point Helvetica on layer 2 of
        // the appearance, before the signature is computed.
        var n2 = appearance.GetLayer(2);
        n2.MoveTo(0, 200);
        n2.LineTo(500, 0);
        n2.Stroke();
        n2.BeginText();
        var helvetica = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
        n2.SetFontAndSize(helvetica, 6);
        n2.SetTextMatrix(1f, 1f);
        n2.ShowTextAligned(PdfContentByte.ALIGN_LEFT, subj ?? "", 47f, 20f, 0f);
        n2.EndText();
        appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION;
        // An estimated size of 0 lets iText reserve its default space for the signature container.
        // The output stream is written during this call and closed right after it.
        MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CMS);
        fs.Close();
        reader.Close();
        return cert.SerialNumber;
    }

    /// <summary>
    /// Copies only the single page numbered startPage into a new file at outputPath.
    /// </summary>
    private void SplitAndSaveInterval(string pdfFilePath, string outputPath, int startPage)
    {
        var reader = new PdfReader(pdfFilePath);
        var document = new Document();
        var copy = new PdfCopy(document, new FileStream(outputPath, FileMode.Create));
        document.Open();
        copy.AddPage(copy.GetImportedPage(reader, startPage));
        document.Close();
    }

    /// <summary>
    /// Copies pages startPage through startPage + interval - 1 into outputPath. For example,
    /// startPage 3 and interval 2 copy pages 3 and 4. A page beyond the document's count makes
    /// GetImportedPage fail.
    /// </summary>
    private void Splitpdf(string pdfFilePath, string outputPath, int startPage, int interval)
    {
        using (var reader = new PdfReader(pdfFilePath))
        {
            var document = new Document();
            var copy = new PdfCopy(document, new FileStream(outputPath, FileMode.Create));
            document.Open();
            for (int page = startPage; page < (startPage + interval); page++)
            {
                copy.AddPage(copy.GetImportedPage(reader, page));
            }
            document.Close();
        }
    }
}
