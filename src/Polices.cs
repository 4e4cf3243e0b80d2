/*
 * Maps a requested font family and bold/italic flags to a TrueType or OpenType file on disk for
 * PDFsharp. The first lookup scans the listed folders and indexes font files by name; resolution
 * then tries each candidate family with style suffixes, then plain files with simulated style,
 * then any indexed font. The chosen path serves as the face name that GetFont later reads.
 */
using PdfSharp.Fonts;

namespace PdfFacile;

public sealed class Polices : IFontResolver
{
    private static readonly string[] Dossiers =
    [
        "/System/Library/Fonts", "/System/Library/Fonts/Supplemental", "/Library/Fonts",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Fonts"),
        "/usr/share/fonts", "/usr/local/share/fonts",   // Linux
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")
    ];

    private static readonly Dictionary<string, string[]> Remplacements = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial"] = ["Arial", "Helvetica", "LiberationSans", "DejaVuSans"],
        ["Times New Roman"] = ["Times New Roman", "Times", "LiberationSerif", "DejaVuSerif"],
        ["Courier New"] = ["Courier New", "Courier", "LiberationMono", "DejaVuSansMono"]
    };

    private Dictionary<string, string>? fichiers;

    private Dictionary<string, string> Fichiers()
    {
        if (fichiers is not null) return fichiers;
        fichiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are file names without extension or spaces, and TryAdd keeps the first file seen,
        // so earlier folders in Dossiers win on duplicate names.
        foreach (string d in Dossiers.Where(Directory.Exists))
            foreach (string f in Directory.EnumerateFiles(d, "*.*", SearchOption.AllDirectories))
                if (Path.GetExtension(f).ToLowerInvariant() is ".ttf" or ".otf")
                    fichiers.TryAdd(Path.GetFileNameWithoutExtension(f).Replace(" ", ""), f);
        return fichiers;
    }

    public FontResolverInfo? ResolveTypeface(string famille, bool gras, bool italique)
    {
        // An unmapped family is tried first as given, then with DejaVuSans and Helvetica as
        // fallbacks.
        string[] familles = Remplacements.TryGetValue(famille, out string[]? autres) ? autres : [famille, "DejaVuSans", "Helvetica"];
        var noms = Fichiers();
        // on cherche la combinaison gras/italique voulue, puis on retombe sur le normal
        string[] variantes = gras
            ? (italique ? ["BoldItalic", "-BoldItalic", " Bold Italic", "BoldOblique", "-BoldOblique"] : ["Bold", "-Bold", " Bold"])
            : (italique ? ["Italic", "-Italic", " Italic", "Oblique", "-Oblique"] : ["", "-Regular", "Regular"]);
        foreach (string fam in familles)
        {
            // Example: "Arial" with bold tries the keys "ArialBold", "Arial-Bold" and "ArialBold"
            // again, so a file named Arial-Bold.ttf matches.
            foreach (string v in variantes)
                if (noms.TryGetValue((fam + v).Replace(" ", ""), out string? chemin))
                    return new FontResolverInfo(chemin);
        }
        // A plain-style file is accepted here, with the bold and italic flags passed on so
        // PDFsharp simulates them.
        foreach (string fam in familles)
            if (noms.TryGetValue(fam.Replace(" ", ""), out string? chemin))
                return new FontResolverInfo(chemin, gras, italique);
        // Null is returned only when no font file was indexed at all.
        return noms.Values.FirstOrDefault() is { } premier ? new FontResolverInfo(premier, gras, italique) : null;
    }

    public byte[] GetFont(string nom) => File.ReadAllBytes(nom);
}
