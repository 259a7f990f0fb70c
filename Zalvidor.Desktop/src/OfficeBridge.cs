namespace Zalvidor.Desktop;

/// <summary>
/// Microsoft Office, driven over COM on Windows: Office files to PDF (combine, convert) and a PDF
/// to an editable Word document (export). Away from Windows there is no Office to drive.
/// </summary>
static class OfficeBridge
{
    /// <summary>The Office file kinds taken, by extension: "word", "excel" or "powerpoint".</summary>
    public static readonly Dictionary<string, string> OfficeExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ["doc"] = "word", ["docx"] = "word", ["rtf"] = "word",
        ["xls"] = "excel", ["xlsx"] = "excel", ["xlsm"] = "excel",
        ["ppt"] = "powerpoint", ["pptx"] = "powerpoint",
    };

    /// <summary>The file as PDF, printed by the Office program of its kind.</summary>
    public static Task<byte[]> OfficeToPdf(string path) => Converted(path, ".pdf", pdf => OfficeExt[Path.GetExtension(path).TrimStart('.')] switch
    {
        // 17 is wdExportFormatPDF, 0 is xlTypePDF, 32 is ppSaveAsPDF.
        "word" => () => WithApp("Word.Application", app => { dynamic doc = app.Documents.Open(path, false, true); try { doc.ExportAsFixedFormat(pdf, 17); } finally { doc.Close(false); } }),
        "excel" => () => WithApp("Excel.Application", app => { app.DisplayAlerts = false; dynamic book = app.Workbooks.Open(path, 0, true); try { book.ExportAsFixedFormat(0, pdf); } finally { book.Close(false); } }),
        _ => () => WithApp("PowerPoint.Application", app => { dynamic show = app.Presentations.Open(path, -1, 0, 0); try { show.SaveAs(pdf, 32); } finally { show.Close(); } }),
    });

    /// <summary>A PDF made into an editable Word document by Word's own PDF reading.</summary>
    public static async Task<byte[]> PdfToWord(byte[] pdf)
    {
        var src = Path.Combine(Path.GetTempPath(), $"zalvidor-{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(src, pdf);
        try
        {
            // 16 is wdFormatDocumentDefault (.docx).
            return await Converted(src, ".docx", docx => () => WithApp("Word.Application", app =>
            {
                dynamic doc = app.Documents.Open(src, false, true);
                try { doc.SaveAs2(docx, 16); } finally { doc.Close(false); }
            }));
        }
        finally { File.Delete(src); }
    }

    /// <summary>Runs the conversion into a new temporary file with that extension and returns its bytes.</summary>
    static async Task<byte[]> Converted(string path, string ext, Func<string, Action> conversion)
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Office files are converted by Microsoft Office, on Windows only");
        var to = Path.Combine(Path.GetTempPath(), $"zalvidor-{Guid.NewGuid():N}{ext}");
        try
        {
            await Task.Run(conversion(to));
            return await File.ReadAllBytesAsync(to);
        }
        finally { if (File.Exists(to)) File.Delete(to); }
    }

    /// <summary>Starts the Office program, hidden, runs the work in it and quits it again.</summary>
    static void WithApp(string progId, Action<dynamic> work)
    {
        var type = Type.GetTypeFromProgID(progId) ?? throw new InvalidOperationException($"Microsoft Office is not installed ({progId})");
        dynamic app = Activator.CreateInstance(type)!;
        try { work(app); }
        finally { app.Quit(); }
    }
}
