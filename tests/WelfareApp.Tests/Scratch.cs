extern alias port;

using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using T = port::iTextSharp.text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelfareApp.Tests;

// A folder of the tests' own, which is also Mono's config folder for this run, so that the
// certificate stores the tests fill are their own.
static class Scratch
{
    public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welfareapp-" + Guid.NewGuid())).FullName;

    /// <summary>
    /// Field initializers run before this body, so Dir already exists when the variable is set.
    /// </summary>
    static Scratch() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);

    public static string Run(string file, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading to the end before waiting avoids a deadlock when the output fills the pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public static string MakePdf(string name, int pages)
    {
        var path = Path.Combine(Dir, name);
        var document = new T.Document();
        port::iTextSharp.text.pdf.PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
        document.Open();
        for (int page = 1; page <= pages; page++)
        {
            // NewPage does nothing on the still-empty first page, so the file has exactly the
            // requested number of pages, for example 6.
            document.NewPage();
            document.Add(new T.Paragraph("Invoice page " + page));
        }
        document.Close();
        return path;
    }
}
