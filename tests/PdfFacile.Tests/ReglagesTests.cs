/*
 * Tests three behaviours: the recent-files list in the settings and its saved copy in
 * reglages.json, language choice with its fallbacks, and printing handed to the system opener,
 * checked through stub programs placed first on PATH.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PdfFacile.Tests;

/// <summary>Ce qui est gardé d'une session à l'autre, les langues, et ce qui part vers l'ouvreur du système.</summary>
public class ReglagesTests
{
    [Fact]
    public void Recents_sans_doublon_et_dix_au_plus()
    {
        var r = new Reglages();
        for (var i = 0; i < 12; i++) r.AjouterRecent($"/docs/f{i}.pdf");
        // After twelve additions the list holds f11 down to f2; re-adding f5 in different case
        // puts it first and drops the lowercase entry, so the count stays at ten.
        r.AjouterRecent("/DOCS/F5.PDF");
        Assert.Equal(10, r.Recents.Count);
        Assert.Equal(["/DOCS/F5.PDF", "/docs/f11.pdf"], r.Recents.Take(2));
        Assert.DoesNotContain("/docs/f5.pdf", r.Recents);
        // Reading reglages.json back shows each addition is saved straight to disk.
        var lu = JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Path.Combine(Commun.Appli, "reglages.json")))!;
        Assert.Equal(r.Recents, lu.Recents);
    }

    [Fact]
    public void Langue_choisie_ou_anglais_sinon()
    {
        try
        {
            L.Choisir("en");
            Assert.Equal("_File", L.T("menu.fichier"));
            // An unavailable language leaves the code at English.
            L.Choisir("de");
            Assert.Equal("en", L.Code);
            L.Choisir("fr");
            Assert.Equal("Page 2 sur 5", L.F("statut.page", 2, 5));
            Assert.Equal("cle.inconnue", L.T("cle.inconnue"));
        }
        finally { L.Choisir("fr"); }
    }

    [Fact]
    public void Impression_confiee_a_l_ouvreur_du_systeme()
    {
        var journal = Path.Combine(Commun.Dossier("ouverts"), "ouverts.log");
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        var chemin = Environment.GetEnvironmentVariable("PATH");
        // The stubs come first on PATH; the colon separator suits Unix only.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + chemin);
        Environment.SetEnvironmentVariable("PDFFACILE_OUVERTS", journal);
        try
        {
            // Ailleurs que sous Windows, le PDF part dans le lecteur : c'est de là qu'on imprime.
            Assert.False(Impression.Lancer("/tmp/Lettre (impression).pdf"));
            var attente = Stopwatch.StartNew();
            while (!File.Exists(journal) && attente.ElapsedMilliseconds < 10_000) Thread.Sleep(50);
            Assert.Equal("/tmp/Lettre (impression).pdf", File.ReadAllText(journal).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", chemin);
            Environment.SetEnvironmentVariable("PDFFACILE_OUVERTS", null);
        }
    }
}
