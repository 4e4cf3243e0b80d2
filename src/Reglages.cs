using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Avalonia.Media;

namespace PdfFacile;

/// <summary>
/// Souvenirs utiles entre deux sessions : langue, thème, dernier dossier
/// visité, réglages d'édition. Un petit fichier JSON silencieux — en cas
/// de souci, PDF Facile repart simplement à zéro plutôt que de bloquer.
/// </summary>
public sealed class Reglages
{
    private static readonly JsonSerializerOptions Opt =
        new() { WriteIndented = true };

    /// <summary>
    /// Left empty until a language is chosen.
    /// </summary>
    public string Langue { get; set; } = "";
    public string Theme { get; set; } = "clair";
    public string DossierOuvrir { get; set; } = "";
    public List<string> Recents { get; set; } = [];

    // Dernières couleurs, tailles et polices choisies pour chaque outil.
    public string CouleurTexte { get; set; } = "#000000";
    public string CouleurDessin { get; set; } = "#1F4FD1";
    public string CouleurSurligneur { get; set; } = "#FFE600";
    public string CouleurForme { get; set; } = "#D32F2F";
    public string Police { get; set; } = "Arial";
    public double TailleTexte { get; set; } = 14;
    public double EpaisseurDessin { get; set; } = 2;
    public double EpaisseurForme { get; set; } = 2;

    /// <summary>La signature enregistrée : une liste de traits, chacun
    /// fait d'une suite de points.</summary>
    public List<List<double[]>>? Signature { get; set; }

    public string FormatPage { get; set; } = "lettre";
    public string CouleurSignature { get; set; } = "#14286E";

    /// <summary>Le dossier où vivent les réglages — normalement celui
    /// de l'application, mais on peut le viser ailleurs (une clé USB).</summary>
    public static string DossierDonnees
    {
        get
        {
            // The environment variable, when set, wins over the per-user application data folder.
            string dossier = Environment.GetEnvironmentVariable("PDFFACILE_APPLI")
                ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "PDF Facile");
            // Creates the folder on every read so the file paths built from it can be written
            // straight away.
            Directory.CreateDirectory(dossier);
            return dossier;
        }
    }

    private static string Fichier => Path.Combine(DossierDonnees, "reglages.json");

    private static Reglages? actuel;

    /// <summary>
    /// Loaded once on first use; later calls return the same instance, so changes made through it
    /// are what Enregistrer writes.
    /// </summary>
    public static Reglages Actuel => actuel ??= Charger();

    private static Reglages Charger()
    {
        try
        {
            if (File.Exists(Fichier))
            {
                // A file holding the literal null deserializes to null, which falls back to the
                // defaults like a missing or unreadable file.
                return JsonSerializer.Deserialize<Reglages>(
                    File.ReadAllText(Fichier), Opt) ?? new();
            }
        }
        catch { }
        return new();
    }

    /// <summary>Écrit d'abord dans un fichier voisin, puis le remplace :
    /// une coupure de courant en plein milieu laisse l'ancien intact.</summary>
    public void Enregistrer()
    {
        try
        {
            string temporaire = Fichier + ".tmp";
            // UTF-8 without a byte order mark keeps the file plain JSON text.
            File.WriteAllText(temporaire,
                JsonSerializer.Serialize(this, Opt),
                new System.Text.UTF8Encoding(false));
            // Replacing the file in a single move means a reader never sees a half-written
            // reglages.json; if writing the temporary file throws, the move is skipped and the
            // previous file stays as it was.
            File.Move(temporaire, Fichier, overwrite: true);
        }
        catch { }
    }

    /// <summary>Les dix fichiers ouverts le plus récemment : on remonte le
    /// dernier traité en tête, la pile ne s'allonge jamais au-delà.</summary>
    public void AjouterRecent(string? chemin)
    {
        if (string.IsNullOrEmpty(chemin)) { return; }
        // Removing any earlier copy first, ignoring case, keeps each path in the list once, so
        // reopening a file only moves it to the front.
        Recents.RemoveAll(r =>
            string.Equals(r, chemin, StringComparison.OrdinalIgnoreCase));
        Recents.Insert(0, chemin);
        if (Recents.Count > 10)
        {
            // Trims everything past the tenth entry; with 12 paths, RemoveRange(10, 2) drops the
            // two oldest.
            Recents.RemoveRange(10, Recents.Count - 10);
        }
        Enregistrer();
    }
}

public static class Themes
{
    public static readonly string[] Codes = ["clair", "bleu", "sombre"];

    // fond, barre (logo + boutons + statut), panneau des vignettes,
    // encre, texte secondaire, filets, zone de travail, sélection.
    // L'accent (rouge du logo) reste le même dans les trois univers.
    private static readonly Dictionary<string, string[]> Palettes = new()
    {
        ["clair"] = ["#FFFFFF", "#F3F2EF", "#FAF9F7", "#22201E",
                     "#6A635C", "#DDD8D1", "#E6E3DE", "#ECE7E1"],
        ["bleu"] = ["#13233A", "#0F1D31", "#172A45", "#E8EFF8",
                     "#A9BBD3", "#2A4366", "#0B1626", "#21395A"],
        ["sombre"] = ["#1F2023", "#18191C", "#232428", "#ECECEC",
                       "#A8A8AE", "#34363B", "#121315", "#2E3035"]
    };

    private static readonly string[] Cles =
        ["pf.Fond", "pf.Barre", "pf.Panneau", "pf.Encre", "pf.Doux",
         "pf.Filet", "pf.Bureau", "pf.Survol"];

    public static readonly Color Accent = Color.Parse("#B3261E");
    public static readonly IBrush PinceauAccent = new SolidColorBrush(Accent);

    public static string Actuel { get; private set; } = "clair";

    public static void Appliquer(string code)
    {
        // An unknown or null code falls back to the light palette, so Palettes[code] below always
        // finds an entry.
        if (!Palettes.ContainsKey(code ?? "")) { code = "clair"; }
        Actuel = code;
        var app = Avalonia.Application.Current;
        // Without a running application only the current code is remembered; no resources are
        // touched.
        if (app is null) { return; }
        var couleurs = Palettes[code];
        // Cles and each palette are paired by index, so both must keep the same order and the same
        // eight entries.
        for (int i = 0; i < Cles.Length; i++)
        {
            app.Resources[Cles[i]] = new SolidColorBrush(Color.Parse(couleurs[i]));
        }
        // Only the light palette asks for the light variant; blue and dark both use the dark one.
        app.RequestedThemeVariant = code == "clair"
            ? Avalonia.Styling.ThemeVariant.Light
            : Avalonia.Styling.ThemeVariant.Dark;
    }

    /// <summary>Branche une ressource du thème sur une propriété d'un
    /// composant : le composant suit le thème tout seul, à chaud.</summary>
    public static T Lier<T>(this T c, Avalonia.AvaloniaProperty propriete, string cle)
        where T : Avalonia.Controls.Control
    {
        c.Bind(propriete, Avalonia.Controls.ResourceNodeExtensions
            .GetResourceObservable(c, cle));
        return c;
    }

    /// <summary>Le pinceau d'une ressource, sûr si elle manque.</summary>
    public static IBrush Pinceau(string cle) =>
        Avalonia.Application.Current?.Resources.TryGetValue(cle, out object? r) == true
            && r is IBrush b ? b : Brushes.Gray;
}
