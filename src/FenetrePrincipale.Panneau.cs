using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdfFacile;

public sealed partial class FenetrePrincipale : Window
{
    /// <summary>Construit le panneau des réglages, en fonction de l'outil ou de l'objet sélectionné.</summary>
    public void ConstruirePanneau()
    {
        if (panneau == null) return;
        panneau.Children.Clear();
        // The panel is emptied even when no document is open, so no controls remain bound to a
        // document that was closed.
        if (Doc == null) return;

        var sel = Selection;
        var fam = sel != null ? FamilleDe(sel) : FamilleDe(Outil);

        if (sel != null)
        {
            panneau.Children.Add(Titre(L.T(sel switch
            {
                ObjTexte => "objet.texte",
                ObjSurligneur => "objet.surligneur",
                ObjTrait t => t.EstSignature ? "objet.signature" : "objet.dessin",
                ObjImage => "objet.image",
                ObjForme fo => fo.Sorte switch { Forme.Cacher => "objet.cacher", Forme.Blanc => "objet.blanc", _ => "objet.forme" },
                _ => "objet.forme"
            })));
            panneau.Children.Add(Aide(L.T(sel is ObjTexte ? "aide.objetTexte" : sel.PeutEtirer ? "aide.objet" : "aide.objetFixe")));
        }
        else
        {
            panneau.Children.Add(Titre(L.T("outil." + Outil.ToString().ToLowerInvariant())));
            panneau.Children.Add(Aide(L.T("aide." + Outil.ToString().ToLowerInvariant())));
        }

        switch (fam)
        {
            case Famille.Texte:
            {
                var t = sel as ObjTexte;
                panneau.Children.Add(Etiquette(L.T("reglage.police")));
                ComboBox police = new() { ItemsSource = PolicesDispo, SelectedItem = t?.Police ?? R.Police,
                    HorizontalAlignment = HorizontalAlignment.Stretch };
                police.SelectionChanged += (_, _) => RegleTexte(o => o.Police = (string)(police.SelectedItem ?? o.Police),
                    () => R.Police = (string)(police.SelectedItem ?? R.Police));
                panneau.Children.Add(police);
                panneau.Children.Add(Etiquette(L.T("reglage.taille")));
                NumericUpDown taille = new() { Minimum = 4, Maximum = 200, Increment = 1, Value = (decimal)(t?.Taille ?? R.TailleTexte),
                    FormatString = "0.#", HorizontalAlignment = HorizontalAlignment.Stretch };
                taille.ValueChanged += (_, e) =>
                {
                    if (e.NewValue is decimal v)
                        Regler("taille", o => ((ObjTexte)o).Taille = (double)v, () => R.TailleTexte = (double)v);
                };
                panneau.Children.Add(taille);
                CheckBox gras = new() { Content = L.T("reglage.gras"), IsChecked = t?.Gras ?? GrasOutil };
                gras.IsCheckedChanged += (_, _) => RegleTexte(o => o.Gras = gras.IsChecked == true,
                    () => GrasOutil = gras.IsChecked == true);
                CheckBox ital = new() { Content = L.T("reglage.italique"), IsChecked = t?.Italique ?? ItaliqueOutil };
                ital.IsCheckedChanged += (_, _) => RegleTexte(o => o.Italique = ital.IsChecked == true,
                    () => ItaliqueOutil = ital.IsChecked == true);
                panneau.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { gras, ital } });
                // Fond blanc opaque : pour cacher ce qu'il y a sous un texte.
                CheckBox fond = new() { Content = L.T("reglage.fondBlanc"),
                    IsChecked = t?.FondBlanc ?? FondBlancOutil };
                ToolTip.SetTip(fond, L.T("bulle.fondBlanc"));
                fond.IsCheckedChanged += (_, _) =>
                {
                    // When the white background is switched on for an existing text, Generation
                    // only moves if the text had no white background yet, so the views redraw what
                    // is now hidden.
                    if (t != null && fond.IsChecked == true && SansFondBlanc(t)) Generation++;
                    RegleTexte(o => o.FondBlanc = fond.IsChecked == true,
                        () => FondBlancOutil = fond.IsChecked == true);
                };
                panneau.Children.Add(fond);
                panneau.Children.Add(Etiquette(L.T("reglage.couleur")));
                panneau.Children.Add(Palette(Couleurs, t?.Couleur ?? Color.Parse(R.CouleurTexte),
                    c => Regler("couleur", o => o.Couleur = c, () => R.CouleurTexte = c.ToString())));
                break;
            }
            case Famille.Dessin:
            {
                var t = sel as ObjTrait;
                panneau.Children.Add(Etiquette(L.T("reglage.epaisseur")));
                panneau.Children.Add(Curseur(0.5, 20, t?.Epaisseur ?? R.EpaisseurDessin,
                    v => Regler("epaisseur", o => ((ObjTrait)o).Epaisseur = v, () => R.EpaisseurDessin = v)));
                panneau.Children.Add(Etiquette(L.T("reglage.couleur")));
                panneau.Children.Add(Palette(Couleurs, t?.Couleur ?? Color.Parse(R.CouleurDessin),
                    c => Regler("couleur", o => o.Couleur = c, () => R.CouleurDessin = c.ToString())));
                break;
            }
            case Famille.Surligneur:
                panneau.Children.Add(Etiquette(L.T("reglage.couleur")));
                panneau.Children.Add(Palette(CouleursSurligneur, sel?.Couleur ?? Color.Parse(R.CouleurSurligneur),
                    c => Regler("couleur", o => o.Couleur = c, () => R.CouleurSurligneur = c.ToString())));
                break;
            case Famille.Forme:
            {
                var f = sel as ObjForme;
                // With no selection, the shape kind is inferred from the current tool, and every
                // other tool falls back to Rectangle.
                var sorte = f?.Sorte ?? (Outil == Outil.Ellipse ? Forme.Ellipse : Outil == Outil.Ligne ? Forme.Ligne :
                    Outil == Outil.Fleche ? Forme.Fleche : Forme.Rectangle);
                // Only closed shapes can be filled; lines and arrows get no "filled" option.
                if (sorte is Forme.Rectangle or Forme.Ellipse)
                {
                    CheckBox plein = new() { Content = L.T("reglage.plein"), IsChecked = f?.Plein ?? PleinOutil };
                    plein.IsCheckedChanged += (_, _) => { bool v = plein.IsChecked == true; Regler("plein", o => ((ObjForme)o).Plein = v, () => PleinOutil = v); };
                    panneau.Children.Add(plein);
                }
                panneau.Children.Add(Etiquette(L.T("reglage.epaisseur")));
                panneau.Children.Add(Curseur(0.5, 20, f?.Epaisseur ?? R.EpaisseurForme,
                    v => Regler("epaisseur", o => ((ObjForme)o).Epaisseur = v, () => R.EpaisseurForme = v)));
                panneau.Children.Add(Etiquette(L.T("reglage.couleur")));
                panneau.Children.Add(Palette(Couleurs, f?.Couleur ?? Color.Parse(R.CouleurForme),
                    c => Regler("couleur", o => o.Couleur = c, () => R.CouleurForme = c.ToString())));
                break;
            }
        }
        // A signature also belongs to the drawing family, so this adds a second colour palette
        // limited to three ink colours, which also sets the default for future signatures.
        if (sel is ObjTrait st && st.EstSignature)
        {
            panneau.Children.Add(Etiquette(L.T("reglage.couleur")));
            panneau.Children.Add(Palette(new[] { "#000000", "#14286E", "#1F4FD1" }, st.Couleur,
                c => Regler("couleur", o => o.Couleur = c, () => R.CouleurSignature = c.ToString())));
        }
        if (sel == null && Outil == Outil.Signature && R.Signature != null)
        {
            panneau.Children.Add(Etiquette(L.T("reglage.maSignature")));
            panneau.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(6), CornerRadius = new CornerRadius(6),
                Child = Fenetres.ApercuSignature(R.Signature, Color.Parse(R.CouleurSignature), 220) });
            var ns = Dialogue.Bouton(L.T("bouton.nouvelleSignature"));
            ns.HorizontalAlignment = HorizontalAlignment.Stretch;
            ns.Click += (_, _) => NouvelleSignature(false);
            panneau.Children.Add(ns);
        }
        if (sel != null)
        {
            var sup = Dialogue.Bouton(L.T("menu.supprimerObjet"));
            sup.HorizontalAlignment = HorizontalAlignment.Stretch;
            sup.Margin = new Thickness(0, 8, 0, 0);
            sup.Click += (_, _) => SupprimerSelection();
            panneau.Children.Add(sup);
        }
        ConstruireFormulaire();
    }

    // ------------------------------------------------------------------
    // Formulaire : liste des champs à remplir du PDF, accessible depuis le panneau
    // ------------------------------------------------------------------

    /// <summary>Charge la liste des champs de formulaire du document ouvert.</summary>
    private void ChargerChamps()
    {
        // Vider avant tout : sans document, c'est une liste vide qu'il faut trouver, pas celle d'avant.
        champs.Clear();
        zonesChamps.Clear();
        // -1 never equals a real Generation value taken from the counter, so the next ZonesChamps
        // call always rebuilds.
        generationZones = -1;
        if (Doc == null) return;
        champs.AddRange(PdfOutils.Champs(Doc.Pdf));
    }

    /// <summary>Les zones des champs qui tombent sur <paramref name="page"/>, en px écran.
    /// On ne les calcule qu'une fois par rendu, pour toutes les pages à la fois.</summary>
    public IEnumerable<Rect> ZonesChamps(int page)
    {
        if (champs.Count == 0 || Doc == null) return System.Array.Empty<Rect>();
        // The zones depend on the rendering transform, so they are rebuilt only when Generation
        // has moved since the last build; ChargerChamps sets generationZones to -1 to force a
        // rebuild after a reload.
        if (generationZones != Generation)
        {
            zonesChamps.Clear();
            generationZones = Generation;
            // Fields with a page outside the document or no rectangle never get a zone, so a click
            // can't find them, though they still appear in the panel list.
            foreach (var c in champs.Where(c => c.Page >= 0 && c.Page < Doc.Pages && c.RectPdf != null))
            {
                var m = Doc.Rendu.VersPdf(c.Page);
                // Determinant of the 2×2 linear part of the screen-to-PDF matrix [a b c d e f];
                // near zero the matrix cannot be inverted, so the field is skipped rather than
                // dividing by zero and producing infinite or NaN coordinates.
                double det = m[0] * m[3] - m[2] * m[1];
                if (Math.Abs(det) < 1e-9) continue;
                // Inverse de la transformation écran → PDF : (x, y) = M⁻¹·(p − e).
                Point Vers(double x, double y)
                {
                    // The translation (e, f) is removed first, then the 2×2 inverse is applied.
                    // Example: with a scale of 2 and no offset, m = [2 0 0 2 0 0], det = 4, and
                    // the PDF point (10, 20) maps to (5, 10): each coordinate is halved.
                    x -= m[4]; y -= m[5];
                    return new Point((m[3] * x - m[2] * y) / det, (-m[1] * x + m[0] * y) / det);
                }
                var a = Vers(c.RectPdf[0], c.RectPdf[1]);
                var b = Vers(c.RectPdf[2], c.RectPdf[3]);
                if (!zonesChamps.TryGetValue(c.Page, out var liste)) zonesChamps[c.Page] = liste = new();
                // Normalize is needed because the two field corners can come out in either order
                // once the y axis is flipped between PDF and screen; without it the Rect could
                // have a negative size and Contains would never match.
                liste.Add((c, new Rect(a, b).Normalize()));
            }
        }
        return zonesChamps.TryGetValue(page, out var ls) ? ls.Select(x => x.Zone) : System.Array.Empty<Rect>();
    }

    /// <summary>Le champ du formulaire dont la zone est sous <paramref name="p"/> sur la page
    /// <paramref name="page"/> : une case se coche ou se décoche d'un clic si le document est
    /// modifiable ; pour les autres, on amène leur contrôle dans le panneau et on lui donne le focus.</summary>
    public void ChampClique(int page, Point p)
    {
        // Called for its side effect: it refreshes zonesChamps before the lookup, which would
        // otherwise be stale or empty.
        ZonesChamps(page);
        if (!zonesChamps.TryGetValue(page, out var liste)) return;
        // When zones overlap, the first field in document order wins. A default tuple has Champ ==
        // null, which is how "nothing under the point" is detected.
        var champ = liste.FirstOrDefault(x => x.Zone.Contains(p));
        if (champ.Champ == null || !controlesChamps.TryGetValue(champ.Champ.Nom, out var contrôle)) return;
        // A checkbox is toggled in place only when the document and the field can be modified;
        // otherwise, like every other control, it is only scrolled into view and focused.
        if (contrôle is CheckBox x && Doc.Modifiable && !champ.Champ.LectureSeule) { x.IsChecked = x.IsChecked != true; return; }
        contrôle.BringIntoView();
        contrôle.Focus();
    }

    /// <summary>Construit la section « Formulaire » du panneau : un contrôle par champ.</summary>
    private void ConstruireFormulaire()
    {
        controlesChamps.Clear();
        if (champs.Count == 0) return;
        panneau.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 10, 0, 4)
            }.Lier(Border.BackgroundProperty, "pf.Filet"));
        panneau.Children.Add(Titre(L.F("form.titre", champs.Count)));
        panneau.Children.Add(Aide(L.T("form.aide")));
        foreach (var c in champs)
        {
            // Long names keep their last 38 characters behind an ellipsis, so the part that
            // usually tells fields apart stays visible: 39 characters in total.
            var nom = c.Nom.Length > 40 ? "…" + c.Nom[^38..] : c.Nom;
            Control controle;
            switch (c.Sorte)
            {
                case "case":
                    var cb = new CheckBox { Content = nom, IsChecked = c.Coche, IsEnabled = !c.LectureSeule };
                    cb.IsCheckedChanged += (_, _) => { c.Coche = cb.IsChecked == true; AppliquerChamps(); };
                    panneau.Children.Add(cb);
                    controle = cb;
                    break;
                case "choix" or "radio":
                    panneau.Children.Add(Etiquette(nom));
                    var combo = new ComboBox { ItemsSource = c.Options,
                        SelectedItem = c.Options.Contains(c.Valeur) ? c.Valeur : null,
                        HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = !c.LectureSeule };
                    combo.SelectionChanged += (_, _) => { c.Valeur = (string)combo.SelectedItem; AppliquerChamps(); };
                    panneau.Children.Add(combo);
                    controle = combo;
                    break;
                default:
                    panneau.Children.Add(Etiquette(nom));
                    var texte = new TextBox { Text = c.Valeur ?? "", AcceptsReturn = c.Multiligne,
                        TextWrapping = c.Multiligne ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        MinHeight = c.Multiligne ? 60 : 0, IsReadOnly = c.LectureSeule };
                    // On remplit en quittant le champ, pas à chaque frappe : remplir,
                    // c'est le travail le plus long que l'on fait ici.
                    texte.LostFocus += (_, _) => { c.Valeur = texte.Text; AppliquerChamps(); };
                    // Keeps the value current on every keystroke without the costly fill, so a
                    // later AppliquerChamps started by another control doesn't write back stale
                    // text.
                    texte.TextChanged += (_, _) => c.Valeur = texte.Text;
                    texte.KeyDown += (_, e) =>
                    {
                        // Tab can move focus without going through the path that leads here, so
                        // the fill is run here explicitly; it may also run again on LostFocus.
                        if (e.Key == Avalonia.Input.Key.Tab) { c.Valeur = texte.Text; AppliquerChamps(); }
                    };
                    panneau.Children.Add(texte);
                    controle = texte;
                    break;
            }
            // Keyed by the full name, not the shortened one, so ChampClique can find the control
            // from a field; two fields sharing a name leave only the last control.
            controlesChamps[c.Nom] = controle;
        }
    }

    /// <summary>Remplit, met à jour les aperçus, et dit pourquoi ça a raté si ça n'a pas pris.</summary>
    private void AppliquerChamps()
    {
        if (Doc == null) return;
        // For a read-only document, the message is shown and the edited value stays in champs
        // without being written to the PDF.
        if (!Doc.Modifiable) { MessageLectureSeule(); return; }
        try
        {
            Doc.Remplir(champs);
            // Generation is bumped after the fill so the field zones and the views pick up the
            // change; the thumbnails are cleared and then rebuilt for the visible ones.
            Generation++;
            foreach (var vue in vues) vue.Demander();
            minisFaites.Clear();
            MinisVisibles();
            MettreAJourEtat();
        }
        catch (Exception ex)
        {
            // Any failure in the fill or the refresh shows up as a dialog instead of propagating
            // out of a UI event handler.
            Dialogue.Info(this, L.T("erreur.formulaire") + "\n\n" + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Recherche : les occurrences trouvées
    // ------------------------------------------------------------------

    /// <summary>Les occurrences trouvées, page par page, avec celle qui est courante.</summary>
    public IEnumerable<(int page, List<Rect> zones, bool actuelle)> Trouves() =>
        trouves.Select((t, i) => (t.Page, t.Zones, i == trouveActuel));

    /// <summary>Le texte sans accents et en minuscules, caractère pour caractère (même longueur).</summary>
    private static string Simplifier(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            // FormD splits an accented letter into its base letter followed by combining marks;
            // only the base is kept, so "É" becomes "e". One character in gives exactly one out,
            // so indexes found in the simplified text line up with the original.
            // A half of a surrogate pair cannot be normalized alone; it is kept as it is.
            var decompose = char.IsSurrogate(ch) ? "" : ch.ToString().Normalize(NormalizationForm.FormD);
            sb.Append(char.ToLowerInvariant(decompose.Length > 0 ? decompose[0] : ch));
        }
        return sb.ToString();
    }
}
