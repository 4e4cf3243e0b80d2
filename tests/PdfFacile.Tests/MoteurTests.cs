using PdfSharp.Pdf.IO;

namespace PdfFacile.Tests;

/// <summary>Les règles et les chemins d'erreur du moteur, par DocumentPdf et PdfOutils comme la fenêtre les joint.</summary>
public class MoteurTests
{
    [Fact]
    public void Mot_de_passe_faux_refuse()
    {
        Assert.Null(DocumentPdf.Ouvrir(Commun.Protege("Secret1"), "p.pdf", "faux", out var erreur));
        Assert.Equal(4u, erreur);
    }

    [Fact]
    public void Pdf_qui_interdit_les_changements_ouvert_en_lecture_seule()
    {
        using (var source = PdfReader.Open(new MemoryStream(Program.SourceEssai()), PdfDocumentOpenMode.Modify))
        {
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
        foreach (var faux in new[] { "", " , ", "0", "1-", "a", "4-2", "1-9", "1 - 3" })
            Assert.Null(Fenetres.Plages(faux, 8));
        var r = Fenetres.Plages("2–3; 8", 8)!;
        Assert.Equal(2, r.Count);
        Assert.Equal([1, 2], r[0]);
        Assert.Equal([7], r[1]);
    }

    [Fact]
    public void Pages_annulees_et_refaites_avec_leurs_objets()
    {
        using var doc = DocumentPdf.Ouvrir(Program.SourceEssai(), null, null, out _);
        doc.Memoriser();
        doc.Objets[0].Add(new ObjForme { Sorte = Forme.Rectangle, A = new(10, 10), B = new(50, 50) });
        var avant = doc.Pdf;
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
        var image = Png.Encoder(new byte[30 * 60 * 4], 30, 60);
        using (var f = PdfiumDoc.Ouvrir(PdfOutils.DepuisImages([image], "image"), null, out _)!)
            Assert.Equal((30.0, 60.0), f.Taille(0));
        using (var f = PdfiumDoc.Ouvrir(PdfOutils.DepuisImages([image], "a4"), null, out _)!)
            Assert.True(Math.Abs(f.Taille(0).H - 841.89) < 0.01 && Math.Abs(f.Taille(0).L - 595.28) < 0.01);
    }

    [Fact]
    public void Assembler_met_les_pdf_bout_a_bout()
    {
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
        var bandes = VuePage.Bandes(lettres, texte.IndexOf("secret"), texte.IndexOf("renard"));
        Assert.Equal(2, bandes.Count);
        Assert.True(bandes[1].Top > bandes[0].Bottom);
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
