/*
 * Exercises the engine's rules and error paths through the same DocumentPdf and PdfOutils calls
 * the window makes. Tests start from the built-in sample PDF or form, change it, then read the
 * saved bytes back with PDFium or PdfOutils.Champs. FormulaireTests adds its own drop-down list
 * and two-button radio group to the sample form in PDFsharp.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfFacile.Tests;

/// <summary>Les règles et les chemins d'erreur du moteur, par DocumentPdf et PdfOutils comme la fenêtre les joint.</summary>
public class MoteurTests
{
    [Fact]
    public void Mot_de_passe_faux_refuse()
    {
        // Protege encrypts the sample through DocumentPdf.Final. With a wrong password, Ouvrir
        // returns null and reports the failure only through its out code.
        Assert.Null(DocumentPdf.Ouvrir(Commun.Protege("Secret1"), "p.pdf", "faux", out var erreur));
        Assert.Equal(4u, erreur);
    }

    [Fact]
    public void Pdf_qui_interdit_les_changements_ouvert_en_lecture_seule()
    {
        using (var source = PdfReader.Open(new MemoryStream(Program.SourceEssai()), PdfDocumentOpenMode.Modify))
        {
            // Only an owner password is set, so the file opens with no password yet forbids
            // changes.
            source.SecuritySettings.OwnerPassword = "proprietaire";
            source.SecuritySettings.PermitModifyDocument = false;
            var pdf = PdfOutils.Octets(source);
            using var doc = DocumentPdf.Ouvrir(pdf, "verrou.pdf", null, out _);
            Assert.False(doc.Modifiable);
            Assert.False(string.IsNullOrEmpty(doc.ErreurModif));
            Assert.Contains("page 1", PdfiumDoc.Chaine(doc.Texte(0)));
        }
    }

    [Fact]
    public void Plages_fausses_refusees_separateurs_acceptes()
    {
        // Each input must give null, not a partial result: pages run from 1 to the 8 given, ranges
        // cannot be open or backwards, and spaces around the dash are refused.
        foreach (var faux in new[] { "", " , ", "0", "1-", "a", "4-2", "1-9", "1 - 3" })
            Assert.Null(Fenetres.Plages(faux, 8));
        // An en dash and a semicolon are accepted. Each range becomes a list of zero-based
        // indices, so 2–3 gives [1, 2] and 8 gives [7].
        var r = Fenetres.Plages("2–3; 8", 8)!;
        Assert.Equal(2, r.Count);
        Assert.Equal([1, 2], r[0]);
        Assert.Equal([7], r[1]);
    }

    [Fact]
    public void Pages_annulees_et_refaites_avec_leurs_objets()
    {
        using var doc = DocumentPdf.Ouvrir(Program.SourceEssai(), null, null, out _);
        // Memoriser records the state before the rectangle is added, so together with the
        // insertion below the history holds two undo steps.
        doc.Memoriser();
        doc.Objets[0].Add(new ObjForme { Sorte = Forme.Rectangle, A = new(10, 10), B = new(50, 50) });
        var avant = doc.Pdf;
        // Inserting at index 0 shifts the object lists too, which moves the rectangle from
        // Objets[0] to Objets[1].
        doc.PagesBlanches(0, 1, 612, 792);
        Assert.Equal(4, doc.Pages);
        Assert.Single(doc.Objets[1]);

        Assert.True(doc.Annuler());
        Assert.Equal(3, doc.Pages);
        Assert.Single(doc.Objets[0]);
        Assert.Same(avant, doc.Pdf);
        Assert.True(doc.Annuler());                 // l'objet seul : le fichier ne bouge pas
        Assert.Empty(doc.Objets[0]);
        Assert.Same(avant, doc.Pdf);
        Assert.False(doc.PeutAnnuler);

        Assert.True(doc.Refaire());
        Assert.True(doc.Refaire());
        Assert.Equal(4, doc.Pages);
        Assert.Single(doc.Objets[1]);
        Assert.False(doc.Refaire());
    }

    [Fact]
    public void Nouveau_pdf_vide_et_images_a_leur_taille()
    {
        using (var vide = PdfiumDoc.Ouvrir(PdfOutils.PagesBlanches(null, 0, 2, 792, 612), null, out _)!)
        {
            Assert.Equal(2, vide.Pages);
            Assert.Equal((792.0, 612.0), vide.Taille(1));
        }
        // This is a 30 by 60 pixel PNG of zeroed RGBA bytes, and the image format gives a page of
        // that size in points.
        var image = Png.Encoder(new byte[30 * 60 * 4], 30, 60);
        using (var f = PdfiumDoc.Ouvrir(PdfOutils.DepuisImages([image], "image"), null, out _)!)
            Assert.Equal((30.0, 60.0), f.Taille(0));
        // The image is taller than wide, so the A4 page stays portrait at 595.28 by 841.89 points.
        using (var f = PdfiumDoc.Ouvrir(PdfOutils.DepuisImages([image], "a4"), null, out _)!)
            Assert.True(Math.Abs(f.Taille(0).H - 841.89) < 0.01 && Math.Abs(f.Taille(0).L - 595.28) < 0.01);
    }

    [Fact]
    public void Assembler_met_les_pdf_bout_a_bout()
    {
        // With no PDF and position int.MaxValue, the result is the sample's three pages alone, and
        // the two blank pages then go after them.
        var premier = PdfOutils.Inserer(null, Program.SourceEssai(), int.MaxValue, out var n1);
        var tout = PdfOutils.Inserer(premier, PdfOutils.PagesBlanches(null, 0, 2, 595.28, 841.89), int.MaxValue, out var n2);
        Assert.Equal((3, 2), (n1, n2));
        using var f = PdfiumDoc.Ouvrir(tout, null, out _)!;
        Assert.Equal(5, f.Pages);
        Assert.Contains("page 3", PdfiumDoc.Chaine(f.Texte(2)));
    }

    [Fact]
    public void Surlignage_une_bande_par_ligne()
    {
        using var doc = DocumentPdf.Ouvrir(Program.SourceEssai(), null, null, out _);
        var lettres = doc.Texte(0);
        var texte = PdfiumDoc.Chaine(lettres);
        // The span from the start of "secret" to the start of "renard" crosses a line, so there
        // are two bands, the second wholly below the first.
        var bandes = VuePage.Bandes(lettres, texte.IndexOf("secret"), texte.IndexOf("renard"));
        Assert.Equal(2, bandes.Count);
        Assert.True(bandes[1].Top > bandes[0].Bottom);
    }

    [Fact]
    public void Page_cachee_devient_image_avec_ses_objets()
    {
        using var doc = DocumentPdf.Ouvrir(Program.SourceEssai(), null, null, out _);
        doc.Objets[0].Add(new ObjTexte { Position = new(100, 600), Texte = "Note privée", Taille = 16 });
        doc.Objets[0].Add(new ObjForme { Sorte = Forme.Cacher, A = new(90, 590), B = new(300, 630) });
        doc.Objets[0].Add(new ObjForme { Sorte = Forme.Rectangle, A = new(400, 600), B = new(500, 650), Plein = true,
                                         Couleur = Avalonia.Media.Colors.Red });
        doc.Objets[1].Add(new ObjTexte { Position = new(100, 600), Texte = "Note gardée", Taille = 16 });
        var final = doc.Final();
        // Once flattened, page 0 keeps no text layer: neither the hidden note nor the page's own
        // text can be extracted.
        Assert.Equal("", Commun.Texte(final, 0).Trim());
        Assert.Contains("Note gardée", Commun.Texte(final, 1));
        using var f = PdfiumDoc.Ouvrir(final, null, out _)!;
        var px = f.Dessiner(0, 612, 792)!;
        // In the 612 by 792 rendering, row 625, column 450 lies inside the red rectangle, and the
        // red channel is the byte at offset 2.
        var rouge = (625 * 612 + 450) * 4;                  // le rectangle, hors du cache, reste dans l'image
        Assert.True(px[rouge + 2] > 200 && px[rouge + 1] < 60 && px[rouge] < 60);
    }

    [Fact]
    public void Document_texte_converti_par_LibreOffice()
    {
        var txt = Path.Combine(Commun.Dossier("document"), "note.txt");
        File.WriteAllText(txt, "Liste des courses : pommes, poires.", Commun.Utf8);
        var (pdf, erreur) = Convertir.EnPdf(txt);
        Assert.True(pdf != null, erreur);
        using var doc = DocumentPdf.Nouveau(pdf!);
        Assert.Contains("Liste des courses", PdfiumDoc.Chaine(doc.Texte(0)));
    }
}

/// <summary>Les formulaires : listes et boutons radio remplis, champs qui suivent leurs pages.</summary>
public class FormulaireTests
{
    /// <summary>
    /// Builds a 100 by 20 point widget at height y and appends its reference to the page's existing
    /// /Annots, where Feuilles looks up each widget's page.
    /// </summary>
    static PdfDictionary Widget(PdfDocument doc, PdfPage page, double y, PdfDictionary? apparences = null)
    {
        var w = new PdfDictionary(doc);
        w.Elements["/Type"] = new PdfName("/Annot");
        w.Elements["/Subtype"] = new PdfName("/Widget");
        w.Elements["/Rect"] = new PdfArray(doc, new PdfReal(100), new PdfReal(y), new PdfReal(200), new PdfReal(y + 20));
        w.Elements["/P"] = page.Reference;
        if (apparences != null) w.Elements["/AP"] = apparences;
        doc.Internals.AddObject(w);
        page.Elements.GetArray("/Annots")!.Elements.Add(w.Reference);
        return w;
    }

    /// <summary>
    /// Both states are empty forms. Etats keeps the non-Off key, which then becomes the button's
    /// option.
    /// </summary>
    static PdfDictionary Apparences(PdfDocument doc, string etat)
    {
        var n = new PdfDictionary(doc);
        foreach (var nom in new[] { etat, "Off" })
        {
            var forme = new PdfDictionary(doc);
            forme.CreateStream([]);
            doc.Internals.AddObject(forme);
            n.Elements["/" + nom] = forme.Reference;
        }
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = n;
        return ap;
    }

    /// <summary>Le formulaire d'essai, plus une liste déroulante et deux boutons radio.</summary>
    static byte[] Formulaire()
    {
        using var doc = PdfReader.Open(new MemoryStream(Program.FormulaireEssai()), PdfDocumentOpenMode.Modify);
        var page = doc.Pages[0];
        var champs = ((PdfDictionary)((PdfReference)doc.Internals.Catalog.Elements["/AcroForm"]!).Value).Elements.GetArray("/Fields")!;
        var liste = Widget(doc, page, 500);
        liste.Elements["/FT"] = new PdfName("/Ch");
        liste.Elements["/T"] = new PdfString("pays");
        // 1 << 17 is the combo-box flag. Feuilles treats any /Ch as choix and reads its options
        // from /Opt.
        liste.Elements["/Ff"] = new PdfInteger(1 << 17);
        liste.Elements["/Opt"] = new PdfArray(doc, new PdfString("Canada"), new PdfString("France"));
        liste.Elements["/V"] = new PdfString("Canada");
        var radio = new PdfDictionary(doc);
        radio.Elements["/FT"] = new PdfName("/Btn");
        radio.Elements["/T"] = new PdfString("taille");
        // 1 << 15 marks a radio group. Its kids have no /T, so Feuilles takes them as widgets, not
        // subfields.
        radio.Elements["/Ff"] = new PdfInteger(1 << 15);
        radio.Elements["/Kids"] = new PdfArray(doc, Widget(doc, page, 400, Apparences(doc, "S")).Reference,
            Widget(doc, page, 370, Apparences(doc, "L")).Reference);
        doc.Internals.AddObject(radio);
        champs.Elements.Add(liste.Reference);
        champs.Elements.Add(radio.Reference);
        return PdfOutils.Octets(doc);
    }

    [Fact]
    public void Liste_et_radio_remplies_puis_relues()
    {
        var pdf = Formulaire();
        var champs = PdfOutils.Champs(pdf);
        var pays = champs.Single(c => c.Nom == "pays");
        var taille = champs.Single(c => c.Nom == "taille");
        Assert.Equal(("choix", "Canada"), (pays.Sorte, pays.Valeur));
        Assert.Equal(["Canada", "France"], pays.Options);
        Assert.Equal(("radio", null), (taille.Sorte, taille.Valeur));
        Assert.Equal(["S", "L"], taille.Options);

        pays.Valeur = "France";
        taille.Valeur = "L";
        // Remplir writes only values that differ from the file. The list gets a new /V and
        // appearance, and the radio gets /V /L, with /AS /L only on the L widget.
        var relus = PdfOutils.Champs(PdfOutils.Remplir(pdf, champs));
        Assert.Equal("France", relus.Single(c => c.Nom == "pays").Valeur);
        Assert.Equal("L", relus.Single(c => c.Nom == "taille").Valeur);
    }

    [Fact]
    public void Champs_suivent_leurs_pages()
    {
        var deux = PdfOutils.PagesBlanches(Program.FormulaireEssai(), 0, 1, 612, 792);
        Assert.All(PdfOutils.Champs(deux), c => Assert.Equal(1, c.Page));
        // Keeping only the blank page drops the form page, and Reordonner prunes the fields left
        // with no widget on any page.
        Assert.Empty(PdfOutils.Champs(PdfOutils.Reordonner(deux, [0])));
        // Une page cachée devient une image : ses champs, et leurs valeurs, s'en vont avec son texte.
        using var doc = DocumentPdf.Ouvrir(deux, null, null, out _);
        // The hiding shape makes Final flatten page 1, which clears its /Annots before the fields
        // left without widgets are pruned.
        doc.Objets[1].Add(new ObjForme { Sorte = Forme.Cacher, A = new(90, 80), B = new(420, 130) });
        Assert.Empty(PdfOutils.Champs(doc.Final()));
    }
}
