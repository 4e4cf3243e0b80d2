/*
 * Holds part of the main window: file-picker filters and colour and font lists, a text search over
 * the open document, small helpers for a self-check report, drag-and-drop opening, and a
 * card-style button builder. The search keeps its state in fields shared between calls: the last
 * query, the list of hits as page plus bands, and the index of the current hit. A call with a new
 * query or with sens 0 rebuilds that list, and later calls with the same query only step through
 * it and scroll the page views to the chosen hit.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
namespace PdfFacile;

public sealed partial class FenetrePrincipale : Window
{
    private static readonly FilePickerFileType TypePdf = new FilePickerFileType(L.T("type.pdf"))
    {
        Patterns = new[] { "*.pdf" },
        MimeTypes = new[] { "application/pdf" },
        AppleUniformTypeIdentifiers = new[] { "com.adobe.pdf" }
    };
    /// <summary>
    /// The patterns match ExtImages below, so the picker and ExtImages accept the same image
    /// formats.
    /// </summary>
    private static readonly FilePickerFileType TypesImages = new FilePickerFileType(L.T("type.images"))
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp", "*.tif", "*.tiff" },
        AppleUniformTypeIdentifiers = new[] { "public.image" }
    };
    /// <summary>
    /// Built from Convertir.Extensions by prefixing each entry with "*".
    /// </summary>
    private static readonly FilePickerFileType TypesDocuments = new FilePickerFileType(L.T("type.documents"))
    {
        Patterns = Convertir.Extensions.Select(x => "*" + x).ToArray()
    };
    private static readonly string[] ExtImages = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    /// <summary>Palette partagée : tous les outils de dessin en offrent les mêmes teintes.</summary>
    private static readonly string[] Couleurs =
    {
        "#000000", "#5F6368", "#FFFFFF", "#D32F2F",
        "#E8710A", "#F9AB00", "#188038", "#1F4FD1",
        "#14286E", "#8E24AA",
    };
    private static readonly string[] CouleursSurligneur =
    {
        "#FFE600", "#7CFC00", "#00E5FF", "#FF80AB", "#FFAB40", "#B388FF",
    };
    private static readonly string[] PolicesDispo =
    {
        "Arial", "Times New Roman", "Courier New", "Verdana",
        "Georgia", "Calibri", "Comic Sans MS",
    };

    /// <summary>
    /// sens is the step through the hits (0 restarts from scratch); aller false rebuilds the hits
    /// without moving, showing a message or changing the current index.
    /// </summary>
    private void Chercher(string texte, int sens, bool aller = true)
    {
        texte = (texte ?? "").Trim();
        if (Doc == null) return;
        if (texte != rechercheActuelle || sens == 0)
        {
            // Clearing here also handles an empty query: no hits remain, so the views redraw
            // without any.
            rechercheActuelle = texte; trouves.Clear(); trouveActuel = -1;
            if (texte.Length > 0)
            {
                var requete = Simplifier(texte);
                for (int p = 0; p < Doc.Pages; p++)
                {
                    var lettres = Doc.Texte(p);
                    string brut = PdfiumDoc.Chaine(lettres), maj = Simplifier(brut);
                    int i = maj.IndexOf(requete, StringComparison.Ordinal);
                    while (i >= 0)
                    {
                        trouves.Add((p, VuePage.Bandes(lettres, i, i + requete.Length - 1)));
                        // Searching again from i + 1 rather than after the whole match keeps
                        // overlapping hits, e.g. "aa" in "aaa" gives two.
                        i = maj.IndexOf(requete, i + 1, StringComparison.Ordinal);
                    }
                }
                if (aller && trouves.Count > 0)
                {
                    // La première occurrence à partir de la page visible, sinon la première
                    trouveActuel = trouves.FindIndex(t => t.Page >= pageActive);
                    if (trouveActuel < 0) trouveActuel = 0;
                    // Resetting sens keeps the step below from skipping past the hit just picked.
                    sens = 0;
                }
            }
            if (aller && texte.Length > 0)
                Message(trouves.Count == 0 ? L.F("recherche.rien", texte)
                    : L.F("recherche.nombre", trouves.Count, texte), 6);
        }
        if (aller && trouves.Count > 0)
        {
            // The double modulo wraps both ways: with 5 hits, index 0 and sens -1 gives ((−1 % 5)
            // + 5) % 5 = 4, the last hit.
            if (sens != 0) trouveActuel = ((trouveActuel + sens) % trouves.Count + trouves.Count) % trouves.Count;
            var (page, bandes) = trouves[trouveActuel];
            // The page index is checked against vues because the hit list comes from Doc and may
            // outrun the page views that exist.
            if (bandes.Count > 0 && page < vues.Count)
            {
                // Le passage visé est placé au tiers haut de la zone visible (sauf tout début du
                // document, qui reste à 0 : impossible de remonter au-dessus de page 1)
                var haut = vues[page].TranslatePoint(new Point(0, bandes[0].Y * Echelle), pagesPanel!);
                // For example, a hit at h.Y = 900 in a 600-high viewport scrolls to 700; a hit at
                // h.Y = 100 gives 0 rather than a negative offset.
                if (haut is { } h) defile!.Offset = new Vector(defile.Offset.X,
                    Math.Max(0, h.Y - defile.Viewport.Height / 3));
            }
            Message(L.F("recherche.position", trouveActuel + 1, trouves.Count), 6);
        }
        // Every page repaints, not just the hit's page, since the hit list changed for all of
        // them.
        foreach (var v in vues) v.InvalidateVisual();
    }
    // -------------------------------------------------------------
    //  Outils auxiliaires
    // -------------------------------------------------------------
    /// <summary>Le compte rendu d'un contrôle : le rapport, ses fautes, le dossier des photos.</summary>
    private struct BilanControle { public System.Text.StringBuilder rapport; public int fautes; public string dossier; }
    /// <summary>
    /// bilan is passed by ref because BilanControle is a struct; a copy would lose the fault count.
    /// </summary>
    private void Verifier(bool vrai, string quoi, ref BilanControle bilan)
    {
        bilan.rapport.AppendLine((vrai ? "OK    " : "FAUTE ") + quoi);
        if (!vrai) bilan.fautes++;
    }
    /// <summary>
    /// After the delay, queuing an empty action at Background priority waits until the UI thread
    /// has handled its higher-priority work.
    /// </summary>
    internal static async Task Patienter(int ms = 600) { await Task.Delay(ms); await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background); }
    private void Photographier(string nom, ref BilanControle bilan) { Program.Photo(this, Path.Combine(bilan.dossier, nom + ".png")); }
    private async void FichiersDeposes(object? a, DragEventArgs e)
    {
        // Entries with no local path are dropped, so nothing is opened when no dropped item is a
        // local file.
        var chemins = e.Data.GetFiles()?.Select(x => x.TryGetLocalPath()).Where(x => x != null).ToList()!;
        if (chemins?.Count > 0) await OuvrirFichiers(chemins!);
    }
    /// <summary>
    /// The title and detail colours and the button background come from theme resources, so the
    /// card follows theme changes.
    /// </summary>
    internal static Button Carte(string icone, string titre, string detail, Func<Task> action, bool contour = false)
    {
        var grille = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        grille.Children.Add(new Border { Child = Icone(icone, contour, 26), VerticalAlignment = VerticalAlignment.Center });
        var textes = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        textes.Children.Add(Themes.Lier(new TextBlock { Text = titre, FontSize = 15, FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "pf.Encre"));
        textes.Children.Add(Themes.Lier(new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 210 }, TextBlock.ForegroundProperty, "pf.Doux"));
        grille.Children.Add(textes);
        var b = new Button
        {
            Width = 300, Height = 74, Padding = new Thickness(16, 10), CornerRadius = new CornerRadius(10),
            HorizontalContentAlignment = HorizontalAlignment.Left, Content = grille,
        };
        Themes.Lier(b, BackgroundProperty, "pf.Panneau");
        b.Click += async (_, _) => await action();
        return b;
    }
    /// <summary>
    /// Needs an open document: Doc is dereferenced without a check.
    /// </summary>
    private double LargeurPage(int i) { return Doc!.Taille(i).Largeur; }
}
