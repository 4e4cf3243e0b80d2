/*
 * Turns an Office-style document into PDF bytes. EnPdf makes a private temporary folder, first
 * tries Office automation on Windows through Office, then a headless LibreOffice run if
 * LibreOffice finds an executable. It returns either the PDF bytes or a localized message that
 * lists each collected failure. The temporary folder is deleted in the finally block, so the bytes
 * are read into memory before it disappears.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PdfFacile;

/// <summary>Conversion de documents Office → PDF. Une installation Office la
/// conserve (fidélité maximale) ; sinon LibreOffice ; sinon rien.</summary>
public static class Convertir
{
    /// <summary>Extensions converties : Word, Excel, PowerPoint, Writer/Calc/Impress,
    /// texte brut, rich text.</summary>
    public static readonly string[] Extensions =
        [".doc", ".docx", ".rtf", ".odt", ".txt", ".xls", ".xlsx", ".ods", ".csv",
         ".ppt", ".pptx", ".odp"];

    /// <summary>Rend un PDF (octets, null) ou un message d'erreur (erreur).</summary>
    public static (byte[]? pdf, string? erreur) EnPdf(string chemin)
    {
        // Each call gets its own subfolder, named from the first eight hex characters of a new
        // GUID (for example conversion-3f2a9c1b), so outputs from separate calls do not share a
        // folder.
        var temp = Path.Combine(Path.GetTempPath(), "PDF Facile",
            "conversion-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);
        // LibreOffice names its output after the input's base name inside --outdir, so both
        // converters are expected to write here: rapport.docx becomes temp/rapport.pdf.
        var sortie = Path.Combine(temp, Path.GetFileNameWithoutExtension(chemin) + ".pdf");
        var raisons = new List<string>();
        try
        {
            if (OperatingSystem.IsWindows())
                try
                {
                    // If Office returns false (no registered application) or writes no file,
                    // control falls through to LibreOffice and no reason is recorded.
                    if (Office(chemin, sortie) && File.Exists(sortie))
                        return (File.ReadAllBytes(sortie), null);
                }
                catch (Exception ex) { raisons.Add("Office : " + ex.Message); }
            var lo = LibreOffice();
            if (lo is not null)
            {
                var info = new ProcessStartInfo(lo)
                    { UseShellExecute = false, CreateNoWindow = true,
                      RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in new[] { "--headless", "--norestore",
                                          "--convert-to", "pdf", "--outdir", temp, chemin })
                    info.ArgumentList.Add(a);
                using var processus = Process.Start(info)!;
                // Both pipes are drained in the background while waiting, so a full pipe cannot
                // block the process and the timeout below still applies.
                processus.StandardOutput.ReadToEndAsync();
                var erreurs = processus.StandardError.ReadToEndAsync();
                // The wait is 180 seconds. On timeout the whole process tree is killed, and the
                // output file is still checked below in case it was written.
                if (!processus.WaitForExit(180_000))
                    try { processus.Kill(true); } catch { /* déjà terminé */ }
                if (File.Exists(sortie))
                    return (File.ReadAllBytes(sortie), null);
                // Result blocks until standard error reaches its end, which happens once the
                // process has exited or been killed.
                raisons.Add("LibreOffice : " + erreurs.Result.Trim());
            }
            // The list is empty when no converter reported a failure, for example on Linux with no
            // soffice found, so the "no Office" message is chosen.
            return raisons.Count == 0
                ? (null, L.T("erreur.pasOffice"))
                : (null, L.T("erreur.conversion") + "\n\n" + string.Join("\n", raisons));
        }
        finally
        {
            // A failed delete is ignored, because any returned bytes are already in memory.
            try { Directory.Delete(temp, true); } catch { /* nettoyage */ }
        }
    }

    /// <summary>Pilotage d'Office par OLE automation, classe selon l'extension.</summary>
    private static bool Office(string chemin, string sortie)
    {
        // Any other extension, including .txt and .rtf, goes to Word.
        var progId = Path.GetExtension(chemin).ToLowerInvariant() switch
        {
            ".xls" or ".ods" or ".csv" or ".xlsx" => "Excel.Application",
            ".ppt" or ".pptx" or ".odp" => "PowerPoint.Application",
            _ => "Word.Application",
        };
        var type = Type.GetTypeFromProgID(progId);
        // A missing ProgID means that Office application is not registered, so the caller moves on
        // to LibreOffice.
        if (type is null) return false;
        dynamic appli = Activator.CreateInstance(type)!;
        try
        {
            switch (progId)
            {
                case "Word.Application":
                    appli.Visible = false;
                    appli.DisplayAlerts = 0;           // wdAlertsNone
                    dynamic document = appli.Documents.Open(chemin, false, true, false);
                    document.ExportAsFixedFormat(sortie, 17); // wdExportFormatPDF
                    document.Close(false);
                    break;
                case "Excel.Application":
                    appli.Visible = false;
                    appli.DisplayAlerts = false;
                    dynamic classeur = appli.Workbooks.Open(chemin, 0, true);
                    classeur.ExportAsFixedFormat(0, sortie); // xlTypePDF
                    classeur.Close(false);
                    break;
                default:
                    dynamic pres = appli.Presentations.Open(chemin, -1, 0, 0);
                    pres.SaveAs(sortie, 32);           // ppSaveAsPDF
                    pres.Close();
                    break;
            }
            return true;
        }
        finally
        {
            // This runs even when an export throws, so the Office process is shut down. The
            // exception still propagates, and EnPdf records its message.
            try { appli.Quit(); } catch { /* déjà fermé */ }
            try { Marshal.FinalReleaseComObject(appli); } catch { /* libéré déjà */ }
        }
    }

    /// <summary>Exécutable LibreOffice de la machine, ou null.</summary>
    private static string? LibreOffice()
    {
        var candidats = new List<string>();
        if (OperatingSystem.IsWindows())
            foreach (var f in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                // Empty folder paths are skipped so no relative candidate path is built.
                if (!string.IsNullOrEmpty(f))
                    candidats.Add(Path.Combine(f, "LibreOffice", "program", "soffice.exe"));
            }
        else if (OperatingSystem.IsMacOS())
            candidats.Add("/Applications/LibreOffice.app/Contents/MacOS/soffice");
        else
            candidats.AddRange(["/usr/bin/soffice", "/usr/bin/libreoffice",
                                "/usr/local/bin/soffice", "/snap/bin/libreoffice"]);
        // Candidates are checked in list order, so on Windows the Program Files install wins over
        // the x86 one.
        return candidats.FirstOrDefault(File.Exists);
    }
}
