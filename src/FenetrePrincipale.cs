/*
 * The file-handling half of the main window: opening, creating, assembling, saving, exporting and
 * rearranging pages. Every command that replaces the current document first calls FermerDocument,
 * which may ask to save and can cancel the whole command, then calls Installer to reset
 * per-document view state. LirePdf is the shared reader: it loops on password prompts and either
 * hands over the open document or only its bytes. Exports capture Doc in a local and build a
 * flattened copy with PdfOutils.Final on a background task. Page commands take their targets from
 * PagesCiblees and apply their changes through ChangerPages.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PdfFacile;

/// <summary>Fenêtre principale de l'éditeur (miniatures, pages, panneau d'outils).</summary>
public sealed partial class FenetrePrincipale : Window
{
    // ------------------------------------------------------------- ouverture

    /// <summary>Ouvre des fichiers (PDF, images ou documents), en proposant de les assembler si utile.</summary>
    public async Task<bool> OuvrirFichiers(IList<string> fichiers)
    {
        // Extensions are compared case-insensitively. A path matching none of the three lists is
        // ignored, and if nothing matches, the type error at the end is shown.
        var pdfs = fichiers.Where(f => Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        var images = fichiers.Where(f => ExtImages.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        var docs = fichiers.Where(f => Convertir.Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();

        // The assemble prompt appears only when the selection is all PDFs. Mixed selections fall
        // through to the order below.
        if (pdfs.Count > 1 && images.Count == 0 && docs.Count == 0)
        {
            // Index 0 assembles into a new document and index 1 keeps the first PDF. Any other
            // index returns false.
            int choix = await Dialogue.Choix(this, L.F("question.plusieursPdf", pdfs.Count),
                [L.T("bouton.assembler"), L.T("bouton.premierSeul"), L.T("bouton.annuler")]);
            if (choix == 0) return await AssemblerFichiers(pdfs, true);
            if (choix == 1) pdfs = pdfs[..1];
            else return false;
        }

        // PDFs win over images and documents. Only the first PDF or document is used, while every
        // image becomes a page.
        if (pdfs.Count > 0) return await OuvrirPdf(pdfs[0]);
        if (images.Count > 0) return await CreerDepuisImages(images);
        if (docs.Count > 0) return await CreerDepuisDocument(docs[0]);
        await Dialogue.Info(this, L.T("erreur.typeFichier"));
        return false;
    }

    /// <summary>Lit puis analyse un PDF, en demandant le mot de passe si besoin.</summary>
    private async Task<(DocumentPdf? Document, byte[]? Octets, string? MotDePasse)> LirePdf(string chemin, bool pourDocument)
    {
        // A read failure shows the system message under the file name and returns three nulls, as
        // every failure path here does.
        byte[] octets;
        try { octets = await File.ReadAllBytesAsync(chemin); }
        catch (Exception ex)
        {
            await Dialogue.Info(this, L.F("erreur.lecture", Path.GetFileName(chemin)) + "\n\n" + ex.Message);
            return (null, null, null);
        }
        string? mdp = null;
        // The loop has no limit. It ends only when the document opens, on a failure code other
        // than 4, or when the password prompt is cancelled. essai only picks the prompt wording.
        for (int essai = 0; ; essai++)
        {
            // Only code 4 leads to a password prompt. Any other code is shown in the error
            // message.
            var doc = DocumentPdf.Ouvrir(octets, chemin, mdp, out var code);
            if (doc != null)
            {
                // With pourDocument the caller owns the open document and must dispose it.
                // Otherwise it is disposed here and only bytes are returned.
                if (pourDocument) return (doc, octets, mdp);
                // Without a password the file's own bytes are returned. With one, the bytes held
                // by the opened document are returned instead.
                var utiles = mdp == null ? octets : doc.Pdf;
                doc.Dispose();
                return (null, utiles, mdp);
            }
            if (code != 4)
            {
                await Dialogue.Info(this, L.F("erreur.pdf", Path.GetFileName(chemin), code));
                return (null, null, null);
            }
            // The first prompt asks for the password and later ones say it was wrong. A null
            // answer means the user cancelled.
            mdp = await Dialogue.Saisie(this, L.F(essai == 0 ? "question.mdp" : "question.mdpFaux", Path.GetFileName(chemin)), "", cache: true);
            if (mdp == null) return (null, null, null);
        }
    }

    private async Task<bool> OuvrirPdf(string chemin)
    {
        // The current document is closed before reading, so a failed read leaves no document open.
        if (!await FermerDocument()) return false;
        var (doc, _, _) = await LirePdf(chemin, pourDocument: true);
        if (doc == null) return false;
        Installer(doc);
        // The file is added to the recent list only after it is installed.
        R.AjouterRecent(chemin);
        if (!doc.Modifiable) MessageLectureSeule();
        return true;
    }

    private void Installer(DocumentPdf d)
    {
        // Generation goes up on every install and every close.
        Doc = d;
        Generation++;
        pageActive = 0;
        pagesChoisies.Clear();
        modeZoom = "largeur";
        Selection = null;
        SelectionPage = -1;
        rechercheActuelle = "";
        trouves.Clear();
        if (recherche != null) recherche.Text = "";
        MontrerEspace();
        ChargerChamps();
        // Les vues sont construites au prochain passage de l'interface.
        Dispatcher.UIThread.Post(() =>
        {
            ReconstruireVues();
            ConstruireMinis();
            // The scroll offset returns to the top of the new document.
            defile.Offset = new Vector();
            ChoisirOutil(Outil.Selection);
            MettreAJourEtat();
        }, DispatcherPriority.Loaded);
        MettreAJourEtat();
    }

    /// <summary>Demande d'enregistrer les changements puis ferme le document (false si l'utilisateur annule).</summary>
    private async Task<bool> FermerDocument()
    {
        // With no document there is nothing to keep, so callers may go on.
        if (Doc == null) return true;
        EditionTexte?.TerminerEdition();
        FocusManager?.ClearFocus();         // une case du panneau quittée : sa valeur est remplie
        // Only a modified, modifiable document prompts. Read-only documents are discarded without
        // asking.
        if (Doc.Modifie && Doc.Modifiable)
        {
            int choix = await Dialogue.Choix(this, L.F("question.enregistrer", Doc.Nom),
                [L.T("bouton.enregistrer"), L.T("bouton.nePas"), L.T("bouton.annuler")]);
            // Choice 0 saves, and a failed or cancelled save stops the close. Choice 1 discards.
            // Any other index cancels.
            if (choix == 0 && !await Enregistrer(false)) return false;
            if (choix != 0 && choix != 1) return false;
        }
        // Page views are freed and cleared before the document they show is disposed.
        foreach (var v in vues) v.Liberer();
        vues.Clear();
        pagesPanel.Children.Clear();
        minis.Clear();
        miniPanel.Children.Clear();
        Doc.Dispose();
        Doc = null;
        Generation++;
        champs.Clear();
        Selection = null;
        SelectionPage = -1;

        // A fresh welcome screen replaces the old one at index 0 of centre.
        var nouvelAccueil = ConstruireAccueil();
        centre.Children.Remove(accueil);
        accueil = nouvelAccueil;
        centre.Children.Insert(0, accueil);
        MontrerEspace();
        ConstruirePanneau();
        MettreAJourEtat();
        return true;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The close goes ahead if it was already accepted, if there is no unsaved modifiable
        // document, or in ModeEssai.
        if (fermetureAcceptee || Doc == null || !Doc.Modifie || !Doc.Modifiable || Program.ModeEssai) return;
        // OnClosing cannot await a dialog, so the close is cancelled and the save prompt is
        // posted. On success the flag lets the second Close pass the check above.
        e.Cancel = true;
        Dispatcher.UIThread.Post(async () =>
        {
            if (await FermerDocument())
            {
                fermetureAcceptee = true;
                Close();
            }
        });
    }

    // ------------------------------------------------------------- création

    private async Task NouveauVide()
    {
        // The size dialog comes before closing the current document, so cancelling it keeps the
        // current document open.
        var reponse = await Fenetres.Nouveau(this);
        if (reponse == null) return;
        if (!await FermerDocument()) return;
        var (largeur, hauteur, nombre) = reponse.Value;
        Installer(DocumentPdf.Nouveau(PdfOutils.PagesBlanches(null, 0, nombre, largeur, hauteur)));
    }

    private async Task DepuisImages()
    {
        var chemins = await Choisir(L.T("choix.images"), true, [TypesImages]);
        if (chemins.Count > 0) await CreerDepuisImages(chemins);
    }

    private static byte[] ImagePourPdf(string chemin)
    {
        string ext = Path.GetExtension(chemin).ToLowerInvariant();
        // The file is read synchronously, and any read or decode exception reaches the caller's
        // catch.
        byte[] octets = File.ReadAllBytes(chemin);
        // JPEG is passed as it is. Other formats, PNG included (PDFsharp reads no 16-bit PNG), are
        // decoded and re-encoded through Bitmap.Save.
        if (ext == ".jpg" || ext == ".jpeg") return octets;
        using var bitmap = new Bitmap(new MemoryStream(octets));
        using var ms = new MemoryStream();
        bitmap.Save(ms);
        return ms.ToArray();
    }

    private async Task<bool> CreerDepuisImages(IList<string> images)
    {
        // Names are sorted in current-culture order, ignoring case, so page order follows the
        // names. For example, img10.png comes before img2.png because '1' sorts before '2'.
        var tri = images.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        int format = await Dialogue.Choix(this, L.F("question.formatImages", tri.Count),
            [L.T("format.lettre"), L.T("format.a4"), L.T("format.image")]);
        // A negative index cancels. Index 1 maps to a4 and 2 to image; any other index gives
        // lettre.
        if (format < 0) return false;
        if (!await FermerDocument()) return false;
        try
        {
            // Images are converted on the UI thread. Only the PDF build runs on a background task.
            var octets = tri.Select(ImagePourPdf).ToList();
            var pdf = await Task.Run(() => PdfOutils.DepuisImages(octets,
                format == 1 ? "a4" : format == 2 ? "image" : "lettre"));
            Installer(DocumentPdf.Nouveau(pdf));
            return true;
        }
        catch (Exception ex)
        {
            await Dialogue.Info(this, L.T("erreur.image") + "\n\n" + ex.Message);
            return false;
        }
    }

    private async Task DepuisDocument()
    {
        var chemins = await Choisir(L.T("choix.document"), false, [TypesDocuments]);
        if (chemins.Count > 0) await CreerDepuisDocument(chemins[0]);
    }

    private async Task<bool> CreerDepuisDocument(string chemin)
    {
        if (!await FermerDocument()) return false;
        // A wait cursor and a status message stay up during the background conversion; Message("",
        // 1) clears the message.
        Message(L.F("statut.conversion", Path.GetFileName(chemin)), 60);
        Cursor = new Cursor(StandardCursorType.Wait);
        var (pdf, erreur) = await Task.Run(() => Convertir.EnPdf(chemin));
        Cursor = Cursor.Default;
        Message("", 1);
        if (pdf == null)
        {
            // When the conversion gives no PDF, its error text is shown.
            await Dialogue.Info(this, erreur!);
            return false;
        }
        var doc = DocumentPdf.Nouveau(pdf);
        doc.Chemin = null; // pas de fichier d'origine : il faudra choisir où enregistrer
        // nomPropose becomes the default name in Enregistrer and the base name used by exports.
        nomPropose = Path.GetFileNameWithoutExtension(chemin) + ".pdf";
        Installer(doc);
        return true;
    }

    private async Task<bool> Assembler()
    {
        var chemins = await Choisir(L.T("choix.assembler"), true, [TypePdf]);
        if (chemins.Count == 0) return false;
        // Assembling creates a new document only when none is open. Otherwise the files are
        // appended to the current one.
        return await AssemblerFichiers(chemins, Doc == null);
    }

    private async Task<bool> AssemblerFichiers(IList<string> fichiers, bool nouveau)
    {
        var tri = fichiers.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (nouveau)
        {
            if (!await FermerDocument()) return false;
            // tout starts null, and each file is inserted at int.MaxValue, after what has been
            // merged so far. Unreadable or failing files are skipped. If none succeeds, nothing is
            // installed, though the old document is already closed.
            byte[]? tout = null;
            foreach (var f in tri)
            {
                var (_, octets, _) = await LirePdf(f, false);
                if (octets == null) continue;
                try { tout = PdfOutils.Inserer(tout, octets, int.MaxValue, out _); }
                catch (Exception ex) { await Dialogue.Info(this, L.F("erreur.lecture", Path.GetFileName(f)) + "\n\n" + ex.Message); }
            }
            if (tout == null) return false;
            Installer(DocumentPdf.Nouveau(tout));
            // The status shows the number of selected files.
            Message(L.F("statut.assemble", tri.Count), 5);
            return true;
        }
        // Appending needs a modifiable document.
        if (!Doc!.Modifiable) { MessageLectureSeule(); return false; }
        int ajoutees = 0;
        foreach (var f in tri)
        {
            var (_, octets, _) = await LirePdf(f, false);
            if (octets == null) continue;
            // Each file is inserted at Doc.Pages, the current end, and ajoutees sums the counts
            // that Inserer returns.
            ChangerPages(() => ajoutees += Doc.Inserer(octets, Doc.Pages));
        }
        Message(L.F("statut.pagesAjoutees", ajoutees), 5);
        return true;
    }

    // ------------------------------------------------------------- export

    /// <summary>Enregistre le document (sous un nouveau nom si demandé ou si pas de fichier d'origine).</summary>
    private async Task<bool> Enregistrer(bool sous)
    {
        if (Doc == null) return false;
        if (!Doc.Modifiable) { MessageLectureSeule(); return false; }
        EditionTexte?.TerminerEdition();
        FocusManager?.ClearFocus();         // une case du panneau quittée : sa valeur est remplie
        string? chemin = Doc.Chemin;
        // A path is asked for on Save As or when the document has no file of its own.
        if (sous || chemin == null)
        {
            string defaut = Doc.Chemin != null ? Path.GetFileName(Doc.Chemin) : nomPropose ?? L.T("doc.nomDefaut");
            chemin = await ChoisirEnregistrement(L.T("choix.enregistrer"), defaut, "pdf", TypePdf);
            if (chemin == null) return false;
        }
        // The hidden-content question is asked only while avertiCaches is false. A No answer stops
        // the save.
        if (Doc.ADesCaches && !avertiCaches)
        {
            if (!await Dialogue.Question(this, L.T("question.caches"))) return false;
            avertiCaches = true;
        }
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            var octets = await Task.Run(Doc.Final);
            // The output goes to a temporary file next to the target and is then moved over it, so
            // the target changes only after a full write. On failure the temporary file is
            // deleted.
            string tmp = chemin + ".tmp-pdffacile";
            await File.WriteAllBytesAsync(tmp, octets);
            File.Move(tmp, chemin, overwrite: true);
            // The path, the modified flag and nomPropose change only after the move succeeds.
            Doc.Chemin = chemin;
            Doc.Modifie = false;
            nomPropose = null;
            R.AjouterRecent(chemin);
            Message(L.F("statut.enregistre", Path.GetFileName(chemin)), 5);
            MettreAJourEtat();
            return true;
        }
        catch (Exception ex)
        {
            try { File.Delete(chemin + ".tmp-pdffacile"); } catch { }
            await Dialogue.Info(this, L.F("erreur.enregistrer", Path.GetFileName(chemin)) + "\n\n" + ex.Message);
            return false;
        }
        finally { Cursor = Cursor.Default; }
    }

    /// <summary>
    /// The file name without its extension, for example "Rapport.pdf" gives "Rapport". It comes
    /// from the document path, else nomPropose, else the default name.
    /// </summary>
    private string NomBase => Doc?.Chemin != null ? Path.GetFileNameWithoutExtension(Doc.Chemin)
        : Path.GetFileNameWithoutExtension(nomPropose ?? L.T("doc.nomDefaut"));

    private async Task Separer()
    {
        if (Doc == null) return;
        var groupes = await Fenetres.Separer(this, Doc.Pages);
        if (groupes == null) return;
        string? dossier = await ChoisirDossier(L.T("choix.dossierSeparer"));
        if (dossier == null) return;
        try
        {
            // Doc is copied to a local before the background task, so the work keeps this document
            // even if Doc changes during the await.
            var doc = Doc;
            string nom = NomBase;
            int ecrits = await Task.Run(() =>
            {
                // One flattened copy is built, and each group is extracted from it.
                var final = PdfOutils.Final(doc.Pdf, doc.Rendu, doc.Objets, null);
                foreach (var groupe in groupes)
                {
                    // Groups hold zero-based indices, but names are one-based. [2,3,4] gives "3-5"
                    // and [0] gives "1".
                    string intervalle = groupe.Count == 1 ? $"{groupe[0] + 1}" : $"{groupe[0] + 1}-{groupe[^1] + 1}";
                    File.WriteAllBytes(Path.Combine(dossier, $"{nom} - {L.T("doc.pages")} {intervalle}.pdf"),
                        PdfOutils.Extraire(final, groupe));
                }
                return groupes.Count;
            });
            Message(L.F("statut.separe", ecrits), 5);
            Ouvrir(dossier);
        }
        catch (Exception ex)
        {
            await Dialogue.Info(this, L.T("erreur.ecriture") + "\n\n" + ex.Message);
        }
    }

    private async Task ExporterImages()
    {
        if (Doc == null) return;
        string? dossier = await ChoisirDossier(L.T("choix.dossierImages"));
        if (dossier == null) return;
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            var doc = Doc;
            string nom = NomBase;
            await Task.Run(() =>
            {
                var final = PdfOutils.Final(doc.Pdf, doc.Rendu, doc.Objets, null);
                using var rendu = PdfiumDoc.Ouvrir(final, null, out _);
                // PDF sizes are in points, at 72 per inch. An A4 page of 595×842 pt becomes
                // 1240×1754 pixels.
                double zoom = 150.0 / 72.0; // 150 dpi
                for (int i = 0; i < rendu.Pages; i++)
                {
                    var (largeur, hauteur) = rendu.Taille(i);
                    int l = (int)Math.Round(largeur * zoom), h = (int)Math.Round(hauteur * zoom);
                    var rgba = rendu.Dessiner(i, l, h);
                    var png = Png.Encoder(rgba, l, h);
                    // Page numbers are padded to the digit count of the total, so page 7 of 120 is
                    // written as "page 007".
                    File.WriteAllBytes(Path.Combine(dossier, $"{nom} - page {(i + 1).ToString().PadLeft(rendu.Pages.ToString().Length, '0')}.png"), png);
                    int fait = i + 1;
                    // fait is copied on each pass so the posted message shows that page's count.
                    // The message is posted because this loop runs off the UI thread.
                    Dispatcher.UIThread.Post(() => Message(L.F("statut.exportImages", fait, rendu.Pages), 30));
                }
            });
            Message(L.F("statut.exporteImages", Doc.Pages), 5);
            Ouvrir(dossier);
        }
        catch (Exception ex)
        {
            await Dialogue.Info(this, L.T("erreur.ecriture") + "\n\n" + ex.Message);
        }
        finally { Cursor = Cursor.Default; }
    }

    private async Task ExporterTexte()
    {
        if (Doc == null) return;
        string? chemin = await ChoisirEnregistrement(L.T("choix.texte"), NomBase + ".txt", "txt",
            new FilePickerFileType(L.T("type.texte")) { Patterns = ["*.txt"] });
        if (chemin == null) return;
        try
        {
            var doc = Doc;
            string texte = await Task.Run(() =>
            {
                var final = PdfOutils.Final(doc.Pdf, doc.Rendu, doc.Objets, null);
                using var rendu = PdfiumDoc.Ouvrir(final, null, out _);
                var b = new System.Text.StringBuilder();
                for (int i = 0; i < rendu.Pages; i++)
                {
                    // Pages are separated by a blank line (CRLF CRLF), and NUL characters are
                    // removed from each page's text.
                    if (i > 0) b.Append("\r\n\r\n");
                    b.Append(PdfiumDoc.Chaine(rendu.Texte(i)).Replace("\0", ""));
                }
                return b.ToString();
            });
            // UTF8Encoding(true) writes a byte order mark.
            await File.WriteAllTextAsync(chemin, texte, new System.Text.UTF8Encoding(true));
            Message(L.F("statut.enregistre", Path.GetFileName(chemin)), 5);
            // An empty-text warning comes after the file has been written.
            if (texte.Trim().Length == 0) await Dialogue.Info(this, L.T("info.pasDeTexte"));
        }
        catch (Exception ex)
        {
            await Dialogue.Info(this, L.T("erreur.ecriture") + "\n\n" + ex.Message);
        }
    }

    private async Task Proteger()
    {
        if (Doc == null || !Doc.Modifiable) return;
        // The wording changes if a password already exists, and the entry must be confirmed. An
        // empty answer removes the protection; null cancels.
        string? mdp = await Dialogue.Saisie(this, Doc.MotDePasse.Length > 0 ? L.T("question.protegerDeja") : L.T("question.proteger"), "", cache: true, confirmer: true);
        if (mdp == null) return;
        Doc.Memoriser();
        Doc.MotDePasse = mdp;
        MettreAJourEtat();
        Message(mdp.Length > 0 ? L.T("statut.protegeEnregistrer") : L.T("statut.sansProtection"), 8);
    }

    private async Task Imprimer()
    {
        if (Doc == null) return;
        EditionTexte?.TerminerEdition();
        FocusManager?.ClearFocus();         // une case du panneau quittée : sa valeur est remplie
        try
        {
            var doc = Doc;
            // The printed file is the flattened copy, including unsaved changes.
            var octets = await Task.Run(() => PdfOutils.Final(doc.Pdf, doc.Rendu, doc.Objets, null));
            string dossier = Path.Combine(Path.GetTempPath(), "PDF Facile");
            Directory.CreateDirectory(dossier);
            // PDFs in the temporary folder older than six hours are deleted, and any deletion
            // errors are ignored.
            foreach (var ancien in Directory.GetFiles(dossier, "*.pdf"))
                try { if (File.GetLastWriteTime(ancien) < DateTime.Now.AddHours(-6)) File.Delete(ancien); } catch { }
            // The file name depends only on NomBase, so printing the same document again
            // overwrites it.
            string tmp = Path.Combine(dossier, NomBase + " (impression).pdf");
            await File.WriteAllBytesAsync(tmp, octets);
            // If Lancer returns false, an info dialog is shown instead of the status message.
            if (!Impression.Lancer(tmp)) await Dialogue.Info(this, L.T("info.imprimer"));
            else Message(L.T("statut.impression"), 6);
        }
        catch (Exception ex) { await Dialogue.Info(this, ex.Message); }
    }

    private async Task CopierTextePage()
    {
        if (Doc == null) return;
        // Only the active page is copied. Without a clipboard the status message still appears.
        string texte = PdfiumDoc.Chaine(Doc.Texte(pageActive)).Replace("\0", "");
        if (texte.Trim().Length == 0) { await Dialogue.Info(this, L.T("info.pasDeTextePage")); return; }
        if (Clipboard != null) await Clipboard.SetTextAsync(texte);
        Message(L.F("statut.texteCopie", pageActive + 1), 5);
    }

    // ------------------------------------------------------------- pages

    /// <summary>Pages sur lesquelles s'applique une commande : celles qui sont cochées, ou la page active.</summary>
    private List<int> PagesCiblees()
    {
        // Checked indices at or past the page count are dropped, and the rest are sorted in
        // ascending order.
        if (pagesChoisies.Count > 0) return pagesChoisies.Where(i => i < Doc!.Pages).OrderBy(x => x).ToList();
        // The active page is clamped into range, so page 7 in a 5-page document gives 4.
        return [Math.Clamp(pageActive, 0, Doc!.Pages - 1)];
    }

    private void TournerPages(bool horaire)
    {
        if (Doc == null) return;
        var p = PagesCiblees();
        ChangerPages(() => Doc.Tourner(p, horaire));
    }

    private void PageBlanche()
    {
        if (Doc == null) return;
        // The blank page goes after the last target page and takes that page's size. The view then
        // moves to it.
        int apres = PagesCiblees().Max();
        var (l, h) = Doc.Taille(apres);
        ChangerPages(() => Doc.PagesBlanches(apres + 1, 1, l, h));
        AllerPage(apres + 1);
    }

    private async Task InsererPdf()
    {
        if (Doc == null) return;
        var chemins = await Choisir(L.T("choix.inserer"), true, [TypePdf]);
        if (chemins.Count == 0) return;
        // Inserts go after the last target. Adding total keeps the files in order: if the first
        // file brings 3 pages at place 5, the next starts at 8.
        int place = PagesCiblees().Max() + 1;
        int total = 0;
        foreach (var c in chemins.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            var (_, octets, _) = await LirePdf(c, false);
            if (octets == null) continue;
            int n = 0;
            ChangerPages(() => n = Doc.Inserer(octets, place + total));
            total += n;
        }
        if (total > 0) { Message(L.F("statut.pagesAjoutees", total), 5); AllerPage(place); }
    }

    private async Task InsererImages()
    {
        if (Doc == null) return;
        var chemins = await Choisir(L.T("choix.images"), true, [TypesImages]);
        if (chemins.Count == 0) return;
        try
        {
            var octets = chemins.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Select(ImagePourPdf).ToList();
            // format assorti à la première page du document : A4 sur du A4, format lettre sinon
            var (w, h) = Doc.Taille(0);
            // 595 pt is the A4 width. Either dimension within 3 pt counts, so landscape A4
            // (842×595) matches through h.
            bool a4 = Math.Abs(w - 595) < 3 || Math.Abs(h - 595) < 3;
            var pdf = PdfOutils.DepuisImages(octets, a4 ? "a4" : "lettre");
            int place = PagesCiblees().Max() + 1;
            int n = 0;
            ChangerPages(() => n = Doc.Inserer(pdf, place));
            Message(L.F("statut.pagesAjoutees", n), 5);
            AllerPage(place);
        }
        catch (Exception ex)
        {
            await Dialogue.Info(this, L.T("erreur.image") + "\n\n" + ex.Message);
        }
    }

    private void DupliquerPages()
    {
        if (Doc == null) return;
        var cibles = PagesCiblees();
        var ordre = Enumerable.Range(0, Doc.Pages).ToList();
        // The copies follow the last target. With pages 0–4 and targets [1,3], the order becomes
        // [0,1,2,3,1,3,4], and the view moves to the first copy.
        ordre.InsertRange(cibles.Max() + 1, cibles);
        ChangerPages(() => Doc.Reordonner(ordre));
        AllerPage(cibles.Max() + 1);
    }

    private void DeplacerPages(int sens)
    {
        if (Doc == null) return;
        var cibles = PagesCiblees();
        // A block already at the first or last page does not move.
        if (sens < 0 && cibles[0] == 0 || sens > 0 && cibles[^1] == Doc.Pages - 1) return;
        var reste = Enumerable.Range(0, Doc.Pages).Where(x => !cibles.Contains(x)).ToList();
        // The targets are taken out and reinserted as one block. For 5 pages, targets [1,2] and
        // sens +1, reste is [0,3,4], cible is 2 and the result is [0,3,1,2,4].
        int cible = Math.Clamp(cibles[0] + sens, 0, reste.Count);
        reste.InsertRange(cible, cibles);
        ChangerPages(() => Doc.Reordonner(reste));
        pagesChoisies.Clear();
        // The moved pages are checked again at their new positions, so repeated moves keep acting
        // on the same block.
        for (int i = 0; i < cibles.Count; i++) pagesChoisies.Add(cible + i);
        MettreAJourMinisChoix();
        AllerPage(cible);
    }
}
