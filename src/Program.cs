/*
 * Starts the application and holds a command-line self-test. Main records the arguments, selects
 * the language and prepares the PDF tools, then either runs the windowless test for --essai
 * (writing a report and sample PDFs to a folder and returning 0 or 1) or starts the Avalonia
 * desktop app. Once the main window exists, Apres reads the same stored arguments to open PDF
 * files, run a demo, drive the real window for --essai-fenetre or take a screenshot for --capture,
 * then closes the window in the last two cases. SourceEssai and FormulaireEssai build the known
 * PDFs that the tests check against.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace PdfFacile;

public static class Program
{
    /// <summary>
    /// Set once by Main and read later by Apres, so the window code sees the same arguments without
    /// them being passed along; empty until Main runs.
    /// </summary>
    public static string[] Arguments { get; private set; } = [];

    /// <summary>
    /// True when either --capture or --essai-fenetre is present, meaning the window is being driven
    /// by a test or screenshot run.
    /// </summary>
    public static bool ModeEssai { get; private set; }

    /// <summary>
    /// Three parts of the assembly version (major.minor.build), or "1.0.0" when the assembly
    /// carries no version.
    /// </summary>
    public static string Version =>
        typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Returns the argument right after the first occurrence of nom, or null when nom is absent or
    /// is the last argument; for ["--capture", "a.png"] it returns "a.png", for ["--capture"] it
    /// returns null.
    /// </summary>
    public static string? Option(string[] args, string nom)
    {
        var i = Array.IndexOf(args, nom);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    // ----- le programme -----

    [STAThread]
    public static int Main(string[] args)
    {
        // Stored first because Apres reads Arguments after the window opens.
        Arguments = args;
        // A --langue value on the command line takes priority over the saved setting.
        L.Choisir(Option(args, "--langue") ?? Reglages.Actuel.Langue);
        // Done before the --essai branch because the windowless test uses the PDF tools too.
        PdfOutils.Preparer();

        // --essai dossier : vérifie (sans fenêtre) et écrit un rapport + des fichiers témoins.
        if (args.Length >= 2 && args[0] == "--essai")
            return Essai(args[1]);

        // Only reached when the app starts normally; --essai has already returned with its own
        // exit code.
        ModeEssai = Option(args, "--capture") is not null || Option(args, "--essai-fenetre") is not null;
        // The return value becomes the process exit code.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();

    /// <summary>
    /// Hooks the window's Opened event so every action runs only once the window is shown, in this
    /// order: files, then demo, then either the window test or the screenshot.
    /// </summary>
    internal static void Apres(FenetrePrincipale f)
    {
        var args = Arguments;
        var capture = Option(args, "--capture");
        var essai = Option(args, "--essai-fenetre");
        // Keeps only arguments that are not flags, not the values of --capture or --essai-fenetre,
        // and that name an existing file.
        var fichiers = args.Where(a => !a.StartsWith("--") && a != capture && a != essai && System.IO.File.Exists(a)).ToList();
        f.Opened += async (_, _) =>
        {
            if (fichiers.Count > 0) await f.OuvrirFichiers(fichiers);          // PDF passés en ligne de commande
            if (args.Contains("--demo"))
            {
                // Delay after opening so the files are in place before the demo starts.
                await Task.Delay(800);
                f.Demo();                                                      // démonstration (tests & captures)
            }
            // --essai-fenetre dossier : manipule la vraie fenêtre comme le ferait l'utilisateur, écrit fenetre.txt.
            if (essai is not null)
            {
                // The journal is written even when the test throws, with the exception text in
                // place of the results.
                var journal = "";
                try { journal = await EssaiFenetre.Lancer(f, essai); }
                catch (Exception e) { journal = "ERREUR " + e; }
                // UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(essai, "fenetre.txt"), journal, new UTF8Encoding(false));
                await Task.Delay(300);                                         // un tour de boucle pour vider la file
                f.Close();
            }
            else if (capture is not null)                                      // deux secondes et demie laissent le rendu se faire
            {
                // The tool name is matched case-insensitively against Outil; an unknown name is
                // ignored and the default tool stays.
                var outil = Option(args, "--outil");
                // Choisi après le passage posté par Installer, qui remet l'outil de sélection.
                if (outil is not null && Enum.TryParse<Outil>(outil, true, out var o))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => f.ChoisirOutil(o), Avalonia.Threading.DispatcherPriority.Background);
                // Screenshot taken after a fixed delay, then the window closes, ending the app.
                await Task.Delay(2500);
                Photo(f, capture);
                f.Close();
            }
        };
    }

    /// Une photo de la fenêtre, à l'échelle de l'écran (ou à 96 ppp si PDFFACILE_PHOTO96 vaut 1).
    public static void Photo(TopLevel f, string chemin)
    {
        // Runs on the UI thread and blocks until the picture is saved, so the caller can close the
        // window right after.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            // With the variable set to "1", scale is 1 and the picture has the window's logical
            // size; otherwise it follows the screen scale.
            var echelle = Environment.GetEnvironmentVariable("PDFFACILE_PHOTO96") == "1" ? 1.0 : f.RenderScaling;
            // Pixel size is the window bounds times the scale, truncated; at scale 1.5 an 800×600
            // window gives a 1200×900 bitmap at 144 dpi, so the render fills it exactly.
            var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new Avalonia.PixelSize((int)(f.Bounds.Width * echelle), (int)(f.Bounds.Height * echelle)),
                new Avalonia.Vector(96 * echelle, 96 * echelle));
            try { bmp.Render(f); bmp.Save(chemin); } finally { bmp?.Dispose(); }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // ----- l'essai de bout en bout (sans interface) -----

    private static int Essai(string dossier)
    {
        // The report folder is created if needed; each step writes its files into it.
        Directory.CreateDirectory(dossier);
        var rapport = new StringBuilder();
        var fautes = 0;
        // Records one report line per check and counts failures; the count decides the final
        // verdict and exit code.
        void Ok(bool vrai, string quoi) { rapport.AppendLine((vrai ? "OK    " : "FAUTE ") + quoi); if (!vrai) fautes++; }

        rapport.AppendLine($"Système : {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        try
        {
            // The count returned here is added to the failures.
            fautes += L.Verifier(rapport);
            var source = SourceEssai();
            File.WriteAllBytes(Path.Combine(dossier, "source.pdf"), source);

            // --- l'ouvrir, le lire, le retourner ---
            var doc = DocumentPdf.Ouvrir(source, null, null, out var erreur);
            // The source is built with three pages, so anything else is a failure.
            Ok(doc is not null && doc.Pages == 3 && doc.Modifiable, $"Ouvrir : {doc?.Pages} pages, modifiable {doc?.Modifiable}");
            var texte0 = PdfiumDoc.Chaine(doc!.Texte(0));
            Ok(texte0.Contains("Bonjour le monde, page 1") && texte0.Contains("été à Québec"), "Texte lu : " + texte0.Replace("\r\n", " | "));

            // The list gives, for each new position, the old page index: [2, 0, 1] puts page 3
            // first.
            doc.Reordonner([2, 0, 1]);
            Ok(PdfiumDoc.Chaine(doc.Texte(0)).Contains("page 3"), "Réordonner : la page 3 est en premier");
            doc.Tourner([0], true);
            // Rotating a 612×792 page swaps its width and height.
            Ok(doc.Taille(0) == (792, 612), $"Tourner : taille {doc.Taille(0)}");
            // The first undo removes only the rotation; the order is still the one from
            // Reordonner.
            doc.Annuler(); Ok(doc.Taille(0) == (612, 792) && PdfiumDoc.Chaine(doc.Texte(0)).Contains("page 3"), "Annuler la rotation");
            doc.Annuler(); Ok(PdfiumDoc.Chaine(doc.Texte(0)).Contains("page 1"), "Annuler l'ordre");
            doc.Refaire(); Ok(PdfiumDoc.Chaine(doc.Texte(0)).Contains("page 3"), "Refaire l'ordre");
            // Leaves the document in the original order so the page indices below refer to pages 1
            // to 3.
            doc.Annuler(); // remet à l'ordre d'origine pour la suite

            // --- dupliquer une page, supprimer une page ---
            doc.Reordonner([0, 0, 1, 2]);
            Ok(doc.Pages == 4 && PdfiumDoc.Chaine(doc.Texte(1)).Contains("page 1"), $"Dupliquer : {doc.Pages} pages");
            // Leaving out index 1 removes the duplicate, back to 3 pages.
            doc.Reordonner([0, 2, 3]);
            Ok(doc.Pages == 3, "Supprimer une page");

            // --- ajouter des pages blanches (A4) et un PDF ---
            doc.PagesBlanches(1, 2, 595.28, 841.89);
            Ok(doc.Pages == 5 && Math.Abs(doc.Taille(1).Largeur - 595.28) < 0.1 && PdfiumDoc.Chaine(doc.Texte(1)).Trim().Length == 0,
               "Deux pages blanches A4");
            // The source's 3 pages are appended at the end, giving 8.
            var ajout = doc.Inserer(source, doc.Pages);
            Ok(ajout == 3 && doc.Pages == 8, $"Insérer un PDF : +{ajout} → {doc.Pages}");

            // --- ajouter un texte, un trait, un rectangle, une image ---
            doc.Reordonner([0, 3, 4]);
            doc.Tourner([1], true);                              // la page tournée mesure 792×612
            // Size taken after rotation so the later checks compare against the rotated page.
            var (lpg, hpg) = doc.Taille(1);
            doc.Objets[1].Add(new ObjForme { Sorte = Forme.Rectangle, A = new(100, 50), B = new(200, 100), Plein = true,
                                             Couleur = Avalonia.Media.Color.Parse("#FF0000") });
            doc.Objets[1].Add(new ObjTexte { Position = new(100, 200), Texte = "Ajouté par PDF Facile\nDeuxième ligne",
                                             Taille = 16, Couleur = Avalonia.Media.Colors.Blue });
            doc.Objets[1].Add(new ObjTrait { Traits = [[new(300, 300), new(400, 350), new(450, 300)]], Epaisseur = 3,
                                             Couleur = Avalonia.Media.Colors.Green });
            doc.Objets[1].Add(new ObjSurligneur { Zones = [new(60, 400, 200, 20)] });
            // A 40×20 image buffer, 4 bytes per pixel, each pixel filled with 255, 0, 0, 255.
            var rouge = new byte[40 * 20 * 4];
            for (var i = 0; i < rouge.Length; i += 4) { rouge[i] = 255; rouge[i + 1] = 0; rouge[i + 2] = 0; rouge[i + 3] = 255; }
            doc.Objets[1].Add(new ObjImage { Octets = Png.Encoder(rouge, 40, 20), Zone = new(500, 50, 80, 40) });

            // --- masquer une zone (texte noir) : effacer un numéro secret ---
            var page2 = doc.Texte(2);
            // Character index of the first "4242" in the page text; -1 if not found, which the
            // check below turns into a failure.
            var pos = PdfiumDoc.Chaine(page2).IndexOf("4242", StringComparison.Ordinal);
            // Characters pos to pos + 3 cover the four digits.
            var bandes = VuePage.Bandes(page2, pos, pos + 3);    // la zone prend la forme du texte, pas un rectangle large
            Ok(pos >= 0 && bandes.Count == 1, $"Trouver « 4242 » : {bandes.Count} bande(s)");
            // The black cover uses the band's corners, so it takes the size of the digits only.
            doc.Objets[2].Add(new ObjForme { Sorte = Forme.Cacher, A = bandes[0].TopLeft, B = bandes[0].BottomRight });
            // et un cadrage blanc par-dessus (effaceur blanc)
            doc.Objets[0].Add(new ObjForme { Sorte = Forme.Blanc, A = new(60, 270), B = new(400, 310) });

            // --- l'enregistrer, le relire avec test ---
            var final = doc.Final();
            File.WriteAllBytes(Path.Combine(dossier, "final.pdf"), final);
            // The saved file is reopened on its own, so the checks see only what was written.
            using (var f = PdfiumDoc.Ouvrir(final, null, out _))
            {
                Ok(f!.Pages == 3, "Final : 3 pages");
                var texte = PdfiumDoc.Chaine(f.Texte(1));
                Ok(texte.Contains("Ajouté par PDF Facile") && texte.Contains("Deuxième ligne"), "Texte ajouté lisible : " + texte.Replace("\r\n", " | "));
                Ok(f.Taille(1) == (lpg, hpg), "La page tournée garde sa taille");
                // Drawn at one pixel per point, so page coordinates can be used directly as pixel
                // positions.
                var pix = f.Dessiner(1, (int)lpg, (int)hpg);
                // x = 150 lies inside the rectangle from 100 to 200; 95 and 205 lie just outside
                // it on each side.
                Ok(Couleur(pix, (int)lpg, 150, 75) == "rouge" && Couleur(pix, (int)lpg, 95, 75) != "rouge" && Couleur(pix, (int)lpg, 205, 75) != "rouge",
                   "Rectangle rouge à sa place (page tournée)");
                Ok(Couleur(pix, (int)lpg, 540, 70) == "bleu", "Image posée à sa place");
                var page2b = PdfiumDoc.Chaine(f.Texte(2));
                // The check expects the page text to be empty after the hiding, not just the four
                // digits gone.
                Ok(!page2b.Contains("4242") && page2b.Trim().Length == 0, "Zone cachée : le texte de la page a disparu (« " + page2b.Trim() + " »)");
                var pix2 = f.Dessiner(2, 612, 792);
                Ok(Couleur(pix2, 612, (int)bandes[0].Center.X, (int)bandes[0].Center.Y) == "noir", "Zone cachée noire");
                // Looks for dark pixels near the first line of text, drawn at y = 100, to show the
                // page was not blanked entirely.
                Ok(Couleur(pix2, 612, 80, 93) == "noir" || Couleur(pix2, 612, 75, 92) == "noir" || PixelSombre(pix2, 612, 70, 80, 160, 105),
                   "Le reste de la page est encore visible");
                // The area checked is the white zone shrunk by two points on each side, so edge
                // pixels do not count.
                Ok(!PixelSombre(f.Dessiner(0, 612, 792), 612, 62, 272, 398, 308), "Effaceur blanc : la zone est blanche");
            }

            // --- protéger par mot de passe, l'ouvrir, le relire ---
            doc.MotDePasse = "Secret1";
            var protege = doc.Final();
            File.WriteAllBytes(Path.Combine(dossier, "protege.pdf"), protege);
            // Opening without a password must fail and report error code 4.
            Ok(PdfiumDoc.Ouvrir(protege, null, out var erreurMdp) is null && erreurMdp == 4, $"Protégé : refusé sans mot de passe (erreur {erreurMdp})");
            using (var f = PdfiumDoc.Ouvrir(protege, "Secret1", out _)) Ok(f?.Pages == 3, "Protégé : ouvert avec le mot de passe");
            // … et s'ouvre dans l'application comme n'importe quel autre : mot de passe demandé, modifiable
            var rouvert = DocumentPdf.Ouvrir(protege, "x.pdf", "Secret1", out _);
            Ok(rouvert is not null && rouvert.Modifiable && rouvert.MotDePasse == "Secret1", "Rouvrir le PDF protégé : modifiable, mot de passe gardé");
            rouvert!.Reordonner([1, 0, 2]); Ok(rouvert.Pages == 3, "Modifier le PDF protégé");
            rouvert.Dispose();
            // Password cleared so the extracted pages below open without one.
            doc.MotDePasse = "";
            // Pages 1 and 2 are extracted in that order, so the page with the added text (index 1)
            // becomes page 0.
            using (var f = PdfiumDoc.Ouvrir(doc.FinalPages([1, 2]), null, out _))
                Ok(f!.Pages == 2 && PdfiumDoc.Chaine(f.Texte(0)).Contains("Ajouté"), "Extraire 2 pages (avec les ajouts)");
            // plages de pages : « 1-3, 5, 7-8 »
            var plages = Fenetres.Plages("1-3, 5, 7-8", 8);
            // Three groups, the first with three pages; the third group's second entry is expected
            // to be 7, which is page 8 counted from zero.
            Ok(plages is not null && plages.Count == 3 && plages[0].Count == 3 && plages[2][1] == 7, "Plages « 1-3, 5, 7-8 »");
            // A reversed range and a page past the last one (9 of 8) must both be refused with
            // null.
            Ok(Fenetres.Plages("2-1", 8) is null && Fenetres.Plages("9", 8) is null, "Plages fausses refusées");

            // --- images → PDF (une page par image) ---
            using (var f = PdfiumDoc.Ouvrir(PdfOutils.DepuisImages([Png.Encoder(rouge, 40, 20), Png.Encoder(new byte[30 * 60 * 4], 30, 60)], "lettre"), null, out _))
                Ok(f!.Pages == 2 && f.Taille(0) == (792, 612) && f.Taille(1) == (612, 792), "Images → PDF (paysage + portrait) : 2 pages");

            // --- remplir un formulaire (fait à la main : un champ de texte, une case) ---
            var formulaire = FormulaireEssai();
            File.WriteAllBytes(Path.Combine(dossier, "formulaire.pdf"), formulaire);
            var champs = PdfOutils.Champs(formulaire);
            Ok(champs.Count == 2 && champs.Any(c => c.Sorte == "texte") && champs.Any(c => c.Sorte == "case"),
               $"Formulaire : {champs.Count} champs ({string.Join(", ", champs.Select(c => c.Nom + "=" + c.Sorte + "@p" + c.Page))})");
            // Values are set on the read fields, then written by Remplir and read back from the
            // new bytes.
            champs.First(c => c.Sorte == "texte").Valeur = "Camille Exemple";
            champs.First(c => c.Sorte == "case").Coche = true;
            var remplis = PdfOutils.Remplir(formulaire, champs);
            var relus = PdfOutils.Champs(remplis);
            Ok(relus.First(c => c.Sorte == "texte").Valeur == "Camille Exemple" && relus.First(c => c.Sorte == "case").Coche,
               "Formulaire rempli et relu");
            File.WriteAllBytes(Path.Combine(dossier, "formulaire-rempli.pdf"), remplis);
            using (var f = PdfiumDoc.Ouvrir(remplis, null, out _))
                Ok(PixelSombre(f!.Dessiner(0, 612, 792), 612, 102, 92, 300, 118), "Le texte du champ rempli se voit à l'écran");

            doc.Dispose();
        }
        catch (Exception e) { rapport.AppendLine("ERREUR " + e); fautes++; }

        // An exception counts as one more failure, so the run still reports failure.
        rapport.AppendLine(fautes == 0 ? "TOUT EST BON" : $"{fautes} FAUTE(S)");
        // Written to the file and the console; the exit code is 0 only with no failures.
        File.WriteAllText(Path.Combine(dossier, "rapport.txt"), rapport.ToString(), new UTF8Encoding(false));
        Console.WriteLine(rapport.ToString());
        return fautes == 0 ? 0 : 1;
    }

    /// « rouge », « bleu », « noir », « blanc », ou « R,V,B ».
    private static string Couleur(byte[] bgra, int w, int x, int y)
    {
        // Pixels are stored row after row, 4 bytes each; at width 612, pixel (10, 2) starts at (2
        // × 612 + 10) × 4 = 4936.
        var i = (y * w + x) * 4;
        // The bytes are in blue, green, red order.
        var (b, v, r) = (bgra[i], bgra[i + 1], bgra[i + 2]);
        // Tests run in order and the first match wins; anything that matches none returns its red,
        // green, blue values.
        return r > 200 && v < 60 && b < 60 ? "rouge"
             : b > 200 && v < 60 && r < 60 ? "bleu"
             : r < 40 && v < 40 && b < 40 ? "noir"
             : r > 235 && v > 235 && b > 235 ? "blanc"
             : $"{r},{v},{b}";
    }

    /// <summary>
    /// True as soon as any pixel in x0..x1-1, y0..y1-1 has blue + green + red below 300; a grey of
    /// 100, 100, 100 is not dark, 99, 99, 99 is.
    /// </summary>
    private static bool PixelSombre(byte[] bgra, int w, int x0, int y0, int x1, int y1)
    {
        for (var y = y0; y < y1; y++) for (var x = x0; x < x1; x++)
            { var i = (y * w + x) * 4; if (bgra[i] + bgra[i + 1] + bgra[i + 2] < 300) return true; }
        return false;
    }

    /// Un PDF de trois pages avec du texte connu : « Bonjour le monde, page N : été à Québec », « Numéro secret 4242 »,
    /// et une troisième ligne (le renard brun).
    public static byte[] SourceEssai()
    {
        // Each page is 612×792 points (US Letter) and carries the same three lines, only the page
        // number changing.
        using var doc = new PdfSharp.Pdf.PdfDocument();
        // Unicode encoding keeps the accented letters readable when the text is extracted.
        var police = new PdfSharp.Drawing.XFont("Arial", 20, PdfSharp.Drawing.XFontStyleEx.Regular,
            new PdfSharp.Drawing.XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
        for (var i = 1; i <= 3; i++)
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(612);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(792);
            using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            // Drawn 100 points from the top; the hidden-zone and white-eraser checks rely on the
            // lines at y = 100 and y = 300.
            g.DrawString($"Bonjour le monde, page {i} : été à Québec", police, PdfSharp.Drawing.XBrushes.Black, 72, 100);
            g.DrawString($"Numéro secret 4242", police, PdfSharp.Drawing.XBrushes.Black, 72, 300);
            g.DrawString("Le renard brun saute par-dessus le chien paresseux.",
                new PdfSharp.Drawing.XFont("Times New Roman", 14), PdfSharp.Drawing.XBrushes.DarkSlateGray, 72, 360);
        }
        return PdfOutils.Octets(doc);
    }

    /// Un formulaire PDF écrit à la main : un champ de texte, une case à cocher avec ses apparences
    /// (sans NeedAppearances).
    public static byte[] FormulaireEssai()
    {
        using var doc = new PdfSharp.Pdf.PdfDocument();
        var page = doc.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(612);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(792);
        using (var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
            g.DrawString("Nom :", new PdfSharp.Drawing.XFont("Arial", 12), PdfSharp.Drawing.XBrushes.Black, 40, 110);

        // The form dictionary lists the fields, a default text style and a Helvetica font named
        // Helv that both fields' styles refer to.
        var acF = new PdfSharp.Pdf.PdfDictionary(doc);
        var (champs, annots) = (new PdfSharp.Pdf.PdfArray(doc), new PdfSharp.Pdf.PdfArray(doc));
        acF.Elements["/Fields"] = champs;
        acF.Elements["/DA"] = new PdfSharp.Pdf.PdfString("/Helv 0 Tf 0 g");
        var police = new PdfSharp.Pdf.PdfDictionary(doc);
        police.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Font"); police.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Type1");
        police.Elements["/BaseFont"] = new PdfSharp.Pdf.PdfName("/Helvetica");
        var dr = new PdfSharp.Pdf.PdfDictionary(doc);
        var ar = new PdfSharp.Pdf.PdfDictionary(doc); ar.Elements["/Helv"] = police; dr.Elements["/Font"] = ar;
        acF.Elements["/DR"] = dr;
        // Registered as an object so the catalog can point to it by reference.
        doc.Internals.AddObject(acF);
        doc.Internals.Catalog.Elements["/AcroForm"] = acF.Reference;

        // Builds one dictionary that is both the field and its widget, and adds it to the form's
        // field list and the page's annotations.
        PdfSharp.Pdf.PdfDictionary Champ(string type, string nom, double x1, double y1, double x2, double y2)
        {
            var w = new PdfSharp.Pdf.PdfDictionary(doc);
            w.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
            w.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Widget");
            w.Elements["/FT"] = new PdfSharp.Pdf.PdfName(type);
            w.Elements["/T"] = new PdfSharp.Pdf.PdfString(nom);
            w.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(x1), new PdfSharp.Pdf.PdfReal(y1),
                                                                new PdfSharp.Pdf.PdfReal(x2), new PdfSharp.Pdf.PdfReal(y2));
            w.Elements["/P"] = page.Reference; w.Elements["/F"] = new PdfSharp.Pdf.PdfInteger(4);
            doc.Internals.AddObject(w); champs.Elements.Add(w.Reference); annots.Elements.Add(w.Reference);
            return w;
        }
        // The array is attached first; the fields are added to it afterwards by Champ.
        page.Elements["/Annots"] = annots;
        // The text field gets its own style with a 14-point size, instead of the form's size 0.
        Champ("/Tx", "nom", 100, 672, 400, 702).Elements["/DA"] = new PdfSharp.Pdf.PdfString("/Helv 14 Tf 0 g");
        var box = Champ("/Btn", "accord", 100, 600, 118, 618);
        // The box starts unchecked: its value and shown state are both Off.
        box.Elements["/V"] = new PdfSharp.Pdf.PdfName("/Off"); box.Elements["/AS"] = new PdfSharp.Pdf.PdfName("/Off");
        // Normal appearances for the box: Yes draws a filled 12×12 square inside the 18×18 box,
        // Off is an empty drawing.
        var ap = new PdfSharp.Pdf.PdfDictionary(doc);
        var n = new PdfSharp.Pdf.PdfDictionary(doc);
        var croix = new PdfSharp.Pdf.PdfDictionary(doc);
        croix.CreateStream(Encoding.ASCII.GetBytes("0 0 0 rg 3 3 12 12 re f"));
        croix.Elements["/BBox"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfInteger(0), new PdfSharp.Pdf.PdfInteger(0),
                                                               new PdfSharp.Pdf.PdfInteger(18), new PdfSharp.Pdf.PdfInteger(18));
        croix.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/XObject"); croix.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Form");
        var rien = new PdfSharp.Pdf.PdfDictionary(doc);
        rien.CreateStream([]);
        rien.Elements["/BBox"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfInteger(0), new PdfSharp.Pdf.PdfInteger(0),
                                                              new PdfSharp.Pdf.PdfInteger(18), new PdfSharp.Pdf.PdfInteger(18));
        rien.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/XObject"); rien.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Form");
        doc.Internals.AddObject(croix); doc.Internals.AddObject(rien);
        n.Elements["/Yes"] = croix.Reference; n.Elements["/Off"] = rien.Reference;
        ap.Elements["/N"] = n;
        box.Elements["/AP"] = ap;

        // Both field dictionaries and appearance streams are written as separate objects in the
        // saved bytes.
        return PdfOutils.Octets(doc);
    }
}
