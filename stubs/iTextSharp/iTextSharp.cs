// Stand-in for iTextSharp 5, which no registry here serves: the types and members that
// WloadHelper.cs calls, under their iTextSharp 5 names, each handing on to the served port
// iTextSharp.LGPLv2.Core (referenced under the extern alias "port"), which does the PDF work.
extern alias port;

using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using T = port::iTextSharp.text;
using P = port::iTextSharp.text.pdf;
using S = port::iTextSharp.text.pdf.security;

namespace iTextSharp.text
{
    public class Document : T.Document { }

    public class Font : T.Font { }

    public class Rectangle : T.Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury) : base(llx, lly, urx, ury) { }
    }

    public static class FontFactory
    {
        public static readonly string HELVETICA = T.FontFactory.HELVETICA;

        public static T.Font GetFont(string fontname, float size, int style) => T.FontFactory.GetFont(fontname, size, style);
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : P.PdfReader
    {
        public PdfReader(string filename) : base(filename) { }
    }

    public class PdfCopy : P.PdfCopy
    {
        public PdfCopy(T.Document document, Stream os) : base(document, os) { }
    }

    public static class BaseFont
    {
        public static readonly string CP1252 = P.BaseFont.CP1252;

        public static P.BaseFont CreateFont(string name, string encoding, bool embedded) => P.BaseFont.CreateFont(name, encoding, embedded);
    }

    public static class PdfContentByte
    {
        public const int ALIGN_LEFT = P.PdfContentByte.ALIGN_LEFT;
    }

    public class PdfStamper
    {
        private PdfStamper(P.PdfStamper stamper) => SignatureAppearance = new PdfSignatureAppearance(stamper.SignatureAppearance);

        public PdfSignatureAppearance SignatureAppearance { get; }

        public static PdfStamper CreateSignature(P.PdfReader reader, Stream os, char pdfVersion) => new(P.PdfStamper.CreateSignature(reader, os, pdfVersion));
    }

    public class PdfSignatureAppearance
    {
        internal readonly P.PdfSignatureAppearance Appearance;

        internal PdfSignatureAppearance(P.PdfSignatureAppearance appearance) => Appearance = appearance;

        /// <summary>
        /// iTextSharp 5 offers four rendering modes; this stub keeps only NAME_AND_DESCRIPTION.
        /// </summary>
        public enum RenderingMode { NAME_AND_DESCRIPTION = P.PdfSignatureAppearance.SignatureRender.NameAndDescription }

        /// <summary>
        /// In iTextSharp 5 these appearance properties can be read as well as set; here they can
        /// only be set.
        /// </summary>
        public bool Acro6Layers { set => Appearance.Acro6Layers = value; }

        public string Reason { set => Appearance.Reason = value; }

        public string Location { set => Appearance.Location = value; }

        public T.Font Layer2Font { set => Appearance.Layer2Font = value; }

        public RenderingMode SignatureRenderingMode { set => Appearance.Render = (P.PdfSignatureAppearance.SignatureRender)value; }

        public void SetVisibleSignature(T.Rectangle pageRect, int page, string fieldName) => Appearance.SetVisibleSignature(pageRect, page, fieldName);

        public P.PdfTemplate GetLayer(int layer) => Appearance.GetLayer(layer);

        // The port writes its own layer-2 text from the certificate chain, which is known only at
        // signing, later than this call: without a text set, give the layer the reason and location.
        public P.PdfTemplate GetAppearance()
        {
            // For example, Reason "Approved" with Location null gives "Reason: Approved\n", and
            // with both null the text is empty. Because of ??=, a text already set by an earlier
            // call is kept even if Reason or Location changes later.
            Appearance.Layer2Text ??= (Appearance.Reason == null ? "" : "Reason: " + Appearance.Reason + "\n")
                + (Appearance.Location == null ? "" : "Location: " + Appearance.Location);
            return Appearance.GetAppearance();
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS = S.CryptoStandard.Cms }

    public static class DigestAlgorithms
    {
        public static readonly string SHA256 = S.DigestAlgorithms.Sha256;
    }

    public class X509Certificate2Signature : S.X509Certificate2Signature
    {
        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm) : base(certificate, hashAlgorithm) { }
    }

    public static class CertificateInfo
    {
        public static P.PdfPkcs7.X509Name GetSubjectFields(X509Certificate cert) => P.PdfPkcs7.GetSubjectFields(cert);
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, S.IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ICollection<S.ICrlClient> crlList, P.IOcspClient ocspClient, P.ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
            => S.MakeSignature.SignDetached(sap.Appearance, externalSignature, chain, crlList, ocspClient, tsaClient, estimatedSize, (S.CryptoStandard)sigtype);
    }
}
