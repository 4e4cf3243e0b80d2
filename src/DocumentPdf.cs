using System.Linq;

namespace PdfFacile;

/// <summary>Un PDF ouvert : le fichier (modèle), son rendu PDFium, les objets ajoutés par-dessus, l'historique.</summary>
public sealed class DocumentPdf : IDisposable
{
    public string? Chemin { get; set; }
    /// <summary>Les octets du document, sans les objets déposés (ajoutés au PDF final).</summary>
    public byte[] Pdf { get; private set; } = [];
    public PdfiumDoc Rendu { get; private set; } = null!;
    /// <summary>Objets par page : le fichier ne bouge pas tant qu'on ne sauvegarde pas.</summary>
    public List<List<Objet>> Objets { get; private set; } = [];
    public bool Modifie { get; set; }
    public bool Modifiable { get; private set; } = true;
    public string? ErreurModif { get; private set; }

    public string Nom => Chemin != null ? Path.GetFileName(Chemin) : L.T("doc.sansnom");
    public int Pages => Rendu?.Pages ?? 0;

    private readonly Dictionary<int, List<Lettre>> textes = [];
    private readonly List<Etat> annuler = [], refaire = [];
    public bool PeutAnnuler => annuler.Count > 0;
    public bool PeutRefaire => refaire.Count > 0;

    /// <summary>Le mot de passe servant à chiffrer à la sauvegarde ("" = pas de mot de passe).</summary>
    public string MotDePasse { get; set; } = "";

    private DocumentPdf()
    {
    }

    public static DocumentPdf Ouvrir(byte[] octets, string? chemin, string? motDePasse, out uint erreur)
    {
        var rendu = PdfiumDoc.Ouvrir(octets, motDePasse, out erreur);
        // On failure the caller must check for null and read the PDFium error code from erreur.
        if (rendu == null) return null!;
        var doc = new DocumentPdf { Chemin = chemin };
        // Chiffré : on le déchiffre aussitôt ; le mot de passe est retenu pour la sauvegarde.
        if (!string.IsNullOrEmpty(motDePasse))
        {
            // Decryption failure keeps the document viewable through the original rendering but
            // marks it read-only with the reason.
            try
            {
                var clair = PdfOutils.SansProtection(octets, motDePasse);
                rendu.Dispose();
                // The render is rebuilt from the decrypted bytes so that Pdf and Rendu describe
                // the same file.
                rendu = PdfiumDoc.Ouvrir(clair, null, out erreur);
                octets = clair;
                doc.MotDePasse = motDePasse;
            }
            catch (Exception x)
            {
                doc.Modifiable = false;
                doc.ErreurModif = x.Message;
            }
        }
        else if (!PdfOutils.Modifiable(octets, out var raison))
        {
            doc.Modifiable = false;
            doc.ErreurModif = raison;
        }
        doc.Pdf = octets;
        doc.Rendu = rendu;
        // One empty object list per page, so Objets.Count always matches Pages from the start.
        doc.Objets = [.. Enumerable.Range(0, rendu.Pages).Select(_ => new List<Objet>())];
        return doc;
    }

    public static DocumentPdf Nouveau(byte[] octets)
    {
        var doc = Ouvrir(octets, null, null, out _);
        // A new document counts as unsaved until it is written to disk.
        if (doc != null) doc.Modifie = true;   // elle n'existe pas encore sur le disque
        return doc!;
    }

    public (double Largeur, double Hauteur) Taille(int page) => Rendu.Taille(page);

    /// <summary>Le texte de la page (pdfium), lu une fois puis gardé.</summary>
    public List<Lettre> Texte(int page)
    {
        // Locked because the page text may be read from more than one thread while Remplacer
        // clears the cache.
        lock (textes)
            return textes.TryGetValue(page, out var t) ? t : textes[page] = Rendu.Texte(page);
    }

    /// <summary>Avant de modifier : l'état actuel part dans l'historique, la suite repart à zéro.</summary>
    public void Memoriser()
    {
        // The snapshot copies the objects but shares the byte array; the byte arrays are only ever
        // replaced, never edited, so sharing is enough.
        annuler.Add(Instantane());
        // At most 60 undo steps; the oldest one is dropped first.
        if (annuler.Count > 60) annuler.RemoveAt(0);
        // Any new change invalidates the redo branch.
        refaire.Clear();
        Modifie = true;
    }

    Etat Instantane() => new(Pdf, [.. Objets.Select(l => l.Select(o => o.Copie()).ToList())], MotDePasse);

    /// <summary>Les états gardent les octets qu'ils ont connus : revenir à un remplacement de
    /// pages, ça revient à remplacer le document entier.</summary>
    sealed record Etat(byte[] Pdf, List<List<Objet>> Objets, string MotDePasse);

    public bool Annuler() => Echanger(annuler, refaire);
    public bool Refaire() => Echanger(refaire, annuler);

    bool Echanger(List<Etat> de, List<Etat> vers)
    {
        if (de.Count == 0) return false;
        var etat = de[^1];
        de.RemoveAt(de.Count - 1);
        // The current state goes onto the other stack first, so that undo and redo stay symmetric.
        vers.Add(Instantane());
        MotDePasse = etat.MotDePasse;
        Objets = etat.Objets;
        // Reopening the rendering is costly, so it happens only when the bytes really differ;
        // object-only steps keep the same array.
        if (!ReferenceEquals(etat.Pdf, Pdf)) Remplacer(etat.Pdf);
        Modifie = true;
        return true;
    }

    void Remplacer(byte[] octets)
    {
        // Opened before the old one is released, so a failure leaves the document unchanged.
        var doc = PdfiumDoc.Ouvrir(octets, null, out var e) ?? throw new InvalidOperationException("PDFium " + e);
        var ancien = Rendu;
        Rendu = doc;
        Pdf = octets;
        lock (textes) textes.Clear();       // le texte des pages a changé
        ancien?.Dispose();
        while (Objets.Count < Rendu.Pages) Objets.Add([]);
        if (Objets.Count > Rendu.Pages) Objets.RemoveRange(Rendu.Pages, Objets.Count - Rendu.Pages);
    }

    /// <summary>Nouvel ordre des pages : ordre[i] est l'ancienne page placée en i ; les objets suivent.</summary>
    public void Reordonner(IList<int> ordre)
    {
        Memoriser();
        // Reading the same index twice duplicates a page, for example order [0,0,1] gives three
        // pages.
        var nouveaux = ordre.Select(i => Objets[i]).ToList();
        // Une même liste de calques à deux endroits : l'un des deux prend sa copie, sinon
        // tourner la page d'origine tournerait aussi la copie.
        var vus = new HashSet<List<Objet>>();
        for (var k = 0; k < nouveaux.Count; k++)
            if (!vus.Add(nouveaux[k]))
                nouveaux[k] = nouveaux[k].Select(o => o.Copie()).ToList();
        var pdf = PdfOutils.Reordonner(Pdf, ordre);
        Objets = nouveaux;
        Remplacer(pdf);
    }

    public void Tourner(IList<int> pages, bool horaire)
    {
        Memoriser();
        foreach (var p in pages)
        {
            // The size is read before the PDF turns, so the objects rotate within the old page
            // dimensions.
            var (l, h) = Taille(p);
            foreach (var o in Objets[p]) o.Tourner(horaire, l, h);
        }
        Remplacer(PdfOutils.Tourner(Pdf, pages, horaire ? 90 : -90));
    }

    public void PagesBlanches(int position, int nombre, double largeur, double hauteur)
    {
        Memoriser();
        var pdf = PdfOutils.PagesBlanches(Pdf, position, nombre, largeur, hauteur);
        // Clamped to the end, so a position past the last page appends.
        for (var i = 0; i < nombre; i++) Objets.Insert(Math.Min(position + i, Objets.Count), []);
        Remplacer(pdf);
    }

    public int Inserer(byte[] autre, int position)
    {
        Memoriser();
        var pdf = PdfOutils.Inserer(Pdf, autre, position, out var nb);
        // nb is the number of pages inserted from the other file. The empty lists are placed like
        // the pages.
        for (var i = 0; i < nb; i++) Objets.Insert(Math.Min(position + i, Objets.Count), []);
        Remplacer(pdf);
        return nb;
    }

    public void Remplir(IEnumerable<PdfOutils.Champ> champs)
    {
        Memoriser();
        Remplacer(PdfOutils.Remplir(Pdf, champs));
    }

    /// <summary>Le PDF final : les objets déposés cuits dans les pages (chiffrés si mot de passe).</summary>
    public byte[] Final() => PdfOutils.Final(Pdf, Rendu, Objets, MotDePasse);

    /// <summary>Ces pages-là seulement. Pas de mot de passe : on ne chiffre pas un extrait.</summary>
    public byte[] FinalPages(IEnumerable<int> pages)
        => PdfOutils.Extraire(PdfOutils.Final(Pdf, Rendu, Objets, null), pages);

    /// <summary>Au moins un cache parmi les objets déposés.</summary>
    public bool ADesCaches => Objets.Any(l => l.OfType<ObjForme>().Any(o => o.EstCache));

    /// <summary>
    /// The undo states hold only bytes, so only the current rendering needs disposing.
    /// </summary>
    public void Dispose() => Rendu?.Dispose();
}
