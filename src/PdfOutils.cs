using System.Globalization;
using System.Text;
using Avalonia;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfFacile;

/// <summary>Le moteur PDF : PDFsharp lit et écrit les fichiers, PDFium dessine les pages à aplatir.</summary>
public static class PdfOutils
{
    /// <summary>Un champ de formulaire, tel que le panneau le montre et le remplit.</summary>
    public sealed class Champ
    {
        /// <summary>Le nom complet (« parent.enfant »), qui le retrouve au remplissage.</summary>
        public string Nom { get; set; } = "";
        /// <summary>« texte », « case », « choix » ou « radio ».</summary>
        public string Sorte { get; set; } = "texte";
        public string? Valeur { get; set; }
        public bool Coche { get; set; }
        /// <summary>La page de son premier widget, -1 s'il n'est sur aucune.</summary>
        public int Page { get; set; } = -1;
        /// <summary>x1, y1, x2, y2 en points PDF.</summary>
        public double[]? RectPdf { get; set; }
        public List<string> Options { get; set; } = [];
        public bool LectureSeule { get; set; }
        public bool Multiligne { get; set; }
    }

    /// <summary>Une fois, au départ : les polices de la machine pour PDFsharp, WinAnsi pour les champs remplis.</summary>
    public static void Preparer()
    {
        GlobalFontSettings.FontResolver ??= new Polices();
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static byte[] Octets(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    static PdfDocument Lire(byte[] pdf, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify) =>
        PdfReader.Open(new MemoryStream(pdf), mode);

    /// <summary>Faux, avec la raison, quand PDFsharp ne peut pas l'ouvrir pour le modifier.</summary>
    public static bool Modifiable(byte[] pdf, out string? raison)
    {
        raison = null;
        try { using var doc = Lire(pdf); return true; }
        catch (Exception e) { raison = e.Message; return false; }
    }

    /// <summary>Le même document, déchiffré ; lève une exception quand le mot de passe n'y suffit pas.</summary>
    public static byte[] SansProtection(byte[] pdf, string motDePasse)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), motDePasse, PdfDocumentOpenMode.Modify);
        doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
        return Octets(doc);
    }

    /// <summary>ordre[i] est l'ancienne page placée en i : un indice deux fois duplique, un absent supprime.</summary>
    public static byte[] Reordonner(byte[] pdf, IList<int> ordre)
    {
        using var doc = Lire(pdf);
        using var copie = Lire(pdf, PdfDocumentOpenMode.Import);
        var anciennes = doc.Pages.ToList<PdfPage>();
        // La page elle-même la première fois, une copie importée (ajoutée au bout) ensuite.
        var vues = new HashSet<int>();
        var voulues = ordre.Select(i => vues.Add(i) ? anciennes[i] : doc.Pages.Add(copie.Pages[i])).ToList();
        foreach (var p in anciennes.Where(p => !voulues.Contains(p))) doc.Pages.Remove(p);
        for (var k = 0; k < voulues.Count; k++)
            doc.Pages.MovePage(doc.Pages.ToList<PdfPage>().IndexOf(voulues[k]), k);
        SansChampsOrphelins(doc);
        return Octets(doc);
    }

    /// <summary>Les champs dont aucun widget n'est plus sur une page quittent le formulaire.</summary>
    static void SansChampsOrphelins(PdfDocument doc)
    {
        var annots = doc.Pages.ToList<PdfPage>().SelectMany(Annotations).ToHashSet();
        bool Present(PdfDictionary? d) => d != null && (annots.Contains(d)
            || d.Elements.GetArray("/Kids")?.Elements.Any(k => Present(Dict(k))) == true);
        var champs = Formulaire(doc)?.Elements.GetArray("/Fields");
        foreach (var c in champs?.Elements.Where(c => !Present(Dict(c))).ToList() ?? []) champs!.Elements.Remove(c);
    }

    public static byte[] Extraire(byte[] pdf, IEnumerable<int> pages) => Reordonner(pdf, pages.ToList());

    /// <summary>Un quart de tour (+90 ou -90) ajouté à la rotation de ces pages.</summary>
    public static byte[] Tourner(byte[] pdf, IList<int> pages, int degres)
    {
        using var doc = Lire(pdf);
        foreach (var i in pages) doc.Pages[i].Rotate = ((doc.Pages[i].Rotate + degres) % 360 + 360) % 360;
        return Octets(doc);
    }

    /// <summary>Des pages blanches à la position (à la fin si elle est au-delà) ; sans PDF, un document neuf.</summary>
    public static byte[] PagesBlanches(byte[]? pdf, int position, int nombre, double largeur, double hauteur)
    {
        using var doc = pdf == null ? new PdfDocument() : Lire(pdf);
        for (var k = 0; k < nombre; k++)
        {
            var page = doc.Pages.Insert(Math.Min(position + k, doc.PageCount));
            page.Width = XUnit.FromPoint(largeur);
            page.Height = XUnit.FromPoint(hauteur);
        }
        return Octets(doc);
    }

    /// <summary>Les pages d'autre insérées à la position (int.MaxValue : à la fin) ; sans PDF, ses pages seules.</summary>
    public static byte[] Inserer(byte[]? pdf, byte[] autre, int position, out int nb)
    {
        using var doc = pdf == null ? new PdfDocument() : Lire(pdf);
        using var source = Lire(autre, PdfDocumentOpenMode.Import);
        nb = source.PageCount;
        doc.Pages.InsertRange(Math.Min(position, doc.PageCount), source);
        return Octets(doc);
    }

    /// <summary>Une page par image (PNG ou JPEG) : « lettre » et « a4 » couchés comme l'image, « image » à sa taille.</summary>
    public static byte[] DepuisImages(IList<byte[]> images, string format)
    {
        using var doc = new PdfDocument();
        foreach (var octets in images)
        {
            using var image = XImage.FromStream(new MemoryStream(octets));
            double l = image.PointWidth, h = image.PointHeight;
            var (pl, ph) = format switch { "a4" => (595.28, 841.89), "image" => (l, h), _ => (612.0, 792.0) };
            if (format != "image" && l > h) (pl, ph) = (ph, pl);
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(pl);
            page.Height = XUnit.FromPoint(ph);
            // L'image tient dans sa page, centrée, ses proportions gardées.
            var e = Math.Min(pl / l, ph / h);
            using var g = XGraphics.FromPdfPage(page);
            g.DrawImage(image, (pl - l * e) / 2, (ph - h * e) / 2, l * e, h * e);
        }
        return Octets(doc);
    }

    // ----- formulaires -----

    public static List<Champ> Champs(byte[] pdf)
    {
        using var doc = Lire(pdf, PdfDocumentOpenMode.ReadOnly);
        return Feuilles(doc).Select(f => f.Champ).ToList();
    }

    /// <summary>Les valeurs écrites dans le PDF ; un texte changé reçoit son apparence, qui se voit partout.</summary>
    public static byte[] Remplir(byte[] pdf, IEnumerable<Champ> champs)
    {
        using var doc = Lire(pdf);
        var voulus = new Dictionary<string, Champ>();
        foreach (var c in champs) voulus[c.Nom] = c;
        var da = Formulaire(doc)?.Elements.GetString("/DA") ?? "";
        foreach (var (c, d, widgets) in Feuilles(doc))
        {
            if (!voulus.TryGetValue(c.Nom, out var v) || c.LectureSeule) continue;
            switch (c.Sorte)
            {
                case "case" when v.Coche != c.Coche:
                    var oui = widgets.SelectMany(Etats).FirstOrDefault() ?? "Yes";
                    d.Elements["/V"] = new PdfName("/" + (v.Coche ? oui : "Off"));
                    foreach (var w in widgets) w.Elements["/AS"] = new PdfName("/" + (v.Coche && Etats(w).Contains(oui) ? oui : "Off"));
                    break;
                case "radio" when v.Valeur != c.Valeur:
                    d.Elements["/V"] = new PdfName("/" + (v.Valeur ?? "Off"));
                    foreach (var w in widgets) w.Elements["/AS"] = new PdfName("/" + (v.Valeur != null && Etats(w).Contains(v.Valeur) ? v.Valeur : "Off"));
                    break;
                case "texte" or "choix" when v.Valeur != c.Valeur:
                    d.Elements["/V"] = new PdfString(v.Valeur ?? "", PdfStringEncoding.Unicode);
                    var daChamp = d.Elements.GetString("/DA") is { Length: > 0 } s ? s : da;
                    foreach (var w in widgets) Apparence(doc, w, v.Valeur ?? "", c.Multiligne, daChamp);
                    break;
            }
        }
        return Octets(doc);
    }

    static PdfDictionary? Dict(PdfItem? item) => (item is PdfReference r ? r.Value : item) as PdfDictionary;

    static PdfDictionary? Formulaire(PdfDocument doc) => Dict(doc.Internals.Catalog.Elements["/AcroForm"]);

    static IEnumerable<PdfDictionary> Annotations(PdfPage page) =>
        (page.Elements.GetArray("/Annots")?.Elements ?? Enumerable.Empty<PdfItem>()).Select(Dict).OfType<PdfDictionary>();

    /// <summary>Les états « coché » d'un widget : les apparences autres que /Off.</summary>
    static IEnumerable<string> Etats(PdfDictionary widget) =>
        Dict(Dict(widget.Elements["/AP"])?.Elements["/N"])?.Elements.Keys.Where(k => k != "/Off").Select(k => k[1..]) ?? [];

    /// <summary>Les champs terminaux, avec leur dictionnaire et leurs widgets ; les boutons et signatures sont laissés.</summary>
    static List<(Champ Champ, PdfDictionary Dict, List<PdfDictionary> Widgets)> Feuilles(PdfDocument doc)
    {
        var r = new List<(Champ, PdfDictionary, List<PdfDictionary>)>();
        var pages = new Dictionary<PdfDictionary, int>();
        for (var i = 0; i < doc.PageCount; i++)
            foreach (var w in Annotations(doc.Pages[i])) pages.TryAdd(w, i);

        void Visiter(PdfArray? kids, string parent, string type, int drapeaux)
        {
            foreach (var item in kids?.Elements ?? Enumerable.Empty<PdfItem>())
            {
                if (Dict(item) is not { } d) continue;
                var t = d.Elements.GetString("/T");
                var nom = parent.Length == 0 ? t : t.Length == 0 ? parent : parent + "." + t;
                var ft = d.Elements.GetName("/FT") is { Length: > 0 } n ? n : type;
                var ff = d.Elements.ContainsKey("/Ff") ? d.Elements.GetInteger("/Ff") : drapeaux;
                var enfants = d.Elements.GetArray("/Kids");
                // Des enfants nommés sont des champs ; sinon ce sont les widgets de celui-ci.
                if (enfants != null && enfants.Elements.Any(k => Dict(k)?.Elements.ContainsKey("/T") == true))
                {
                    Visiter(enfants, nom, ft, ff);
                    continue;
                }
                var sorte = ft switch
                {
                    "/Tx" => "texte", "/Ch" => "choix",
                    "/Btn" when (ff & 1 << 16) != 0 => "",
                    "/Btn" => (ff & 1 << 15) != 0 ? "radio" : "case",
                    _ => "",
                };
                if (sorte == "") continue;
                var widgets = enfants == null ? [d] : enfants.Elements.Select(Dict).OfType<PdfDictionary>().ToList();
                var v = d.Elements["/V"] is PdfReference rv ? rv.Value : d.Elements["/V"];
                var valeur = v switch
                {
                    PdfName nm => nm.Value[1..],
                    PdfString s => s.Value,
                    PdfArray a when a.Elements.Count > 0 => a.Elements[0] is PdfString s0 ? s0.Value : null,
                    _ => null,
                };
                var c = new Champ
                {
                    Nom = nom, Sorte = sorte, Valeur = valeur, Coche = sorte == "case" && valeur is not (null or "Off"),
                    Page = pages.TryGetValue(widgets[0], out var p) ? p : -1,
                    LectureSeule = (ff & 1) != 0, Multiligne = sorte == "texte" && (ff & 1 << 12) != 0,
                    Options = sorte == "radio" ? widgets.SelectMany(Etats).Distinct().ToList()
                        : (d.Elements.GetArray("/Opt")?.Elements ?? Enumerable.Empty<PdfItem>()).Select(o =>
                            ((o as PdfArray)?.Elements[0] ?? o) is PdfString so ? so.Value : "").ToList(),
                };
                if (widgets[0].Elements.ContainsKey("/Rect"))
                {
                    var re = widgets[0].Elements.GetRectangle("/Rect");
                    c.RectPdf = [re.X1, re.Y1, re.X2, re.Y2];
                }
                r.Add((c, d, widgets));
            }
        }
        Visiter(Formulaire(doc)?.Elements.GetArray("/Fields"), "", "", 0);
        return r;
    }

    /// <summary>L'apparence d'un texte rempli : Helvetica en WinAnsi, à la taille de son /DA (0 : selon la hauteur).</summary>
    static void Apparence(PdfDocument doc, PdfDictionary widget, string texte, bool multiligne, string da)
    {
        var re = widget.Elements.GetRectangle("/Rect");
        double l = Math.Abs(re.X2 - re.X1), h = Math.Abs(re.Y2 - re.Y1);
        var m = System.Text.RegularExpressions.Regex.Match(da, @"([\d.]+)\s+Tf");
        var taille = m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        if (taille <= 0) taille = multiligne ? 10 : Math.Clamp(h * 0.65, 4, 14);
        texte = texte.Replace("\r", "");
        string[] lignes = multiligne ? texte.Split('\n') : [texte.Replace('\n', ' ')];
        // Une ligne seule est centrée en hauteur ; plusieurs partent du haut.
        var y = multiligne ? h - 2 - taille : (h - taille * 0.7) / 2;
        var flux = new StringBuilder(FormattableString.Invariant(
            $"/Tx BMC q 1 1 {l - 2} {h - 2} re W n BT /PfH {taille} Tf 0 g {taille * 1.15} TL 2 {y} Td\n"));
        foreach (var ligne in lignes)
            flux.Append('(').Append(ligne.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        flux.Append("ET Q EMC");

        var police = new PdfDictionary(doc);
        police.Elements["/Type"] = new PdfName("/Font");
        police.Elements["/Subtype"] = new PdfName("/Type1");
        police.Elements["/BaseFont"] = new PdfName("/Helvetica");
        police.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        var polices = new PdfDictionary(doc);
        polices.Elements["/PfH"] = police;
        var ressources = new PdfDictionary(doc);
        ressources.Elements["/Font"] = polices;
        var forme = new PdfDictionary(doc);
        forme.Elements["/Type"] = new PdfName("/XObject");
        forme.Elements["/Subtype"] = new PdfName("/Form");
        forme.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(l), new PdfReal(h));
        forme.Elements["/Resources"] = ressources;
        forme.CreateStream(Encoding.GetEncoding(1252).GetBytes(flux.ToString()));
        doc.Internals.AddObject(forme);
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = forme.Reference;
        widget.Elements["/AP"] = ap;
    }

    // ----- le PDF final -----

    /// <summary>
    /// Les objets déposés écrits dans leurs pages, là où ils se voient (PdfiumDoc.VersPdf passe de la page
    /// vue au PDF) ; une page qui a un cache devient son image, objets et caches peints dedans. Chiffré si mot de passe.
    /// </summary>
    public static byte[] Final(byte[] pdf, PdfiumDoc rendu, List<List<Objet>> objets, string? motDePasse)
    {
        using var doc = Lire(pdf);
        var caches = Enumerable.Range(0, Math.Min(doc.PageCount, objets.Count))
            .Where(i => objets[i].OfType<ObjForme>().Any(o => o.EstCache)).ToList();
        // Une page cachée est d'abord écrite avec ses objets dans un brouillon, que PDFium dessine pour l'aplatir.
        using var brouillon = caches.Count > 0 ? Lire(pdf) : null;
        foreach (var i in caches) Ecrire(brouillon!.Pages[i], rendu.VersPdf(i), objets[i]);
        using var dessin = brouillon != null ? PdfiumDoc.Ouvrir(Octets(brouillon), null, out _) : null;
        for (var i = 0; i < doc.PageCount && i < objets.Count; i++)
        {
            if (objets[i].Count == 0) continue;
            var page = doc.Pages[i];
            if (!caches.Contains(i)) { Ecrire(page, rendu.VersPdf(i), objets[i]); continue; }
            var (l, h) = rendu.Taille(i);
            using var fond = Aplatir(page, dessin!, i, objets[i]);
            // La page aplatie n'est plus tournée : son image la couvre depuis le haut.
            using var g = XGraphics.FromPdfPage(page);
            g.DrawImage(fond, 0, 0, l, h);
        }
        // Une page aplatie a perdu ses widgets : les valeurs de ses champs ne restent pas dans le fichier.
        SansChampsOrphelins(doc);
        if (!string.IsNullOrEmpty(motDePasse))
        {
            doc.SecuritySettings.UserPassword = motDePasse;
            doc.SecuritySettings.OwnerPassword = motDePasse;
        }
        return Octets(doc);
    }

    /// <summary>Les objets écrits dans la page ; m passe de la page vue au PDF.</summary>
    static void Ecrire(PdfPage page, double[] m, List<Objet> objets)
    {
        using var g = XGraphics.FromPdfPage(page);
        // XGraphics compte y vers le bas depuis le haut de la MediaBox.
        g.MultiplyTransform(new XMatrix(m[0], -m[1], m[2], -m[3], m[4], page.Height.Point - m[5]));
        foreach (var o in objets) o.Ecrire(g);
    }

    /// <summary>La page vidée (contenu, ressources, annotations), à plat ; rend son image par PDFium, caches en noir.</summary>
    static XImage Aplatir(PdfPage page, PdfiumDoc rendu, int i, List<Objet> objets)
    {
        const double Zoom = 2;                                  // 144 ppp
        var (l, h) = rendu.Taille(i);
        int lp = (int)Math.Ceiling(l * Zoom), hp = (int)Math.Ceiling(h * Zoom);
        var px = rendu.Dessiner(i, lp, hp)!;
        foreach (var c in objets.OfType<ObjForme>().Where(o => o.EstCache))
        {
            var r = new Rect(c.A, c.B).Normalize();
            for (var y = Math.Max(0, (int)(r.Y * Zoom) - 1); y < Math.Min(hp, (int)Math.Ceiling(r.Bottom * Zoom) + 1); y++)
                for (var x = Math.Max(0, (int)(r.X * Zoom) - 1); x < Math.Min(lp, (int)Math.Ceiling(r.Right * Zoom) + 1); x++)
                    px[(y * lp + x) * 4] = px[(y * lp + x) * 4 + 1] = px[(y * lp + x) * 4 + 2] = 0;
        }
        page.Contents.Elements.Clear();
        foreach (var cle in new[] { "/Resources", "/Annots", "/CropBox", "/BleedBox", "/TrimBox", "/ArtBox" })
            page.Elements.Remove(cle);
        page.Rotate = 0;
        page.MediaBox = new PdfRectangle(new XPoint(0, 0), new XPoint(l, h));
        return XImage.FromStream(new MemoryStream(Png.Encoder(px, lp, hp)));
    }
}
