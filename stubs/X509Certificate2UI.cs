// Stand-in for the Windows certificate picker, which Mono leaves unimplemented; compiled in only
// off Windows. No window: it acts as a user who accepts the first entry of the list shown.
namespace System.Security.Cryptography.X509Certificates;

public static class X509Certificate2UI
{
    public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
    {
        var selected = new X509Certificate2Collection();
        if (certificates.Count > 0)
        {
            selected.Add(certificates[0]);
        }
        return selected;
    }
}
