/*
 * Runs the program as its user would and judges each run by the files it leaves. The engine check
 * calls Program.Main in this process. The window check and the screenshot start the built assembly
 * under Xvfb through Commun.Lancer, each with a fresh settings folder, and pass its console output
 * as the failure message.
 */
namespace PdfFacile.Tests;

/// <summary>Le programme lancé comme le lance son utilisateur : ses contrôles, sa photo, ses fichiers.</summary>
public class EssaisTests
{
    [Fact]
    public void Essai_du_moteur_tout_est_bon()
    {
        var d = Commun.Dossier("essai");
        Assert.Equal(0, Program.Main(["--essai", d]));
        Assert.EndsWith("TOUT EST BON", File.ReadAllText(Path.Combine(d, "rapport.txt")).TrimEnd());
    }

    [Fact]
    public void Essai_de_la_fenetre_tout_est_bon()
    {
        var d = Commun.Dossier("fenetre");
        var sortie = Commun.Lancer(Commun.Dossier("appli"), "--essai-fenetre", d);
        var journal = Path.Combine(d, "fenetre.txt");
        Assert.True(File.Exists(journal), sortie);
        Assert.EndsWith("TOUT EST BON", File.ReadAllText(journal).TrimEnd());
    }

    [Fact]
    public void Capture_ouvre_le_pdf_de_la_ligne_de_commande()
    {
        var d = Commun.Dossier("capture");
        var appli = Commun.Dossier("appli");
        var pdf = Path.Combine(d, "lettre.pdf");
        File.WriteAllBytes(pdf, Program.SourceEssai());
        var photo = Path.Combine(d, "photo.png");
        var sortie = Commun.Lancer(appli, pdf, "--langue", "en", "--capture", photo, "--outil", "texte", "--demo");
        // The size floor rules out an empty or near-empty PNG, and on failure the console output
        // shows why.
        Assert.True(File.Exists(photo) && new FileInfo(photo).Length > 10_000, sortie);
        // Ouvert au départ, il entre dans les récents que garde reglages.json.
        Assert.Contains(pdf, File.ReadAllText(Path.Combine(appli, "reglages.json")));
    }
}
