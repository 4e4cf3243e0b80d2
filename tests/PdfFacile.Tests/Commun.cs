using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdfFacile.Tests;

/// <summary>Un dossier de réglages à part pour les essais, et le programme lancé comme un utilisateur le lance.</summary>
static class Commun
{
    public static readonly string Appli = Dossier("appli");

    [ModuleInitializer]
    internal static void Initialiser()
    {
        Environment.SetEnvironmentVariable("PDFFACILE_APPLI", Appli);
        PdfOutils.Preparer();
    }

    public static string Dossier(string nom)
    {
        var d = Path.Combine(Path.GetTempPath(), "pdffacile-tests", nom + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Le programme lui-même, dans une fenêtre sous Xvfb ; rend ce qu'il a écrit sur la console.</summary>
    public static string Lancer(string appli, params string[] arguments)
    {
        var info = new ProcessStartInfo("xvfb-run")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-a", "-s", "-screen 0 1400x900x24", "dotnet", typeof(Program).Assembly.Location })
            info.ArgumentList.Add(a);
        foreach (var a in arguments) info.ArgumentList.Add(a);
        info.Environment["PDFFACILE_APPLI"] = appli;
        using var p = Process.Start(info)!;
        var sortie = p.StandardOutput.ReadToEndAsync();
        var erreurs = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(240_000)) { p.Kill(true); throw new TimeoutException(string.Join(" ", arguments)); }
        return sortie.Result + erreurs.Result;
    }

    /// <summary>Un PDF protégé par un mot de passe, tel que l'application l'enregistre.</summary>
    public static byte[] Protege(string motDePasse)
    {
        using var doc = DocumentPdf.Ouvrir(Program.SourceEssai(), null, null, out _);
        doc.MotDePasse = motDePasse;
        return doc.Final();
    }

    public static string Texte(byte[] pdf, int page)
    {
        using var f = PdfiumDoc.Ouvrir(pdf, null, out _)!;
        return PdfiumDoc.Chaine(f.Texte(page));
    }

    public static readonly Encoding Utf8 = new UTF8Encoding(false);
}
