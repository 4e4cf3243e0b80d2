/*
 * Wraps the native pdfium library to open a PDF from bytes, render pages to BGRA pixel buffers
 * along with their form fields, map rendered positions to PDF coordinates and extract
 * per-character boxes. Ouvrir copies the file into unmanaged memory that stays allocated until
 * Dispose, and the constructor caches every page size and sets up a form environment. Every native
 * call runs inside the program-wide Verrou lock, and Natif.Initialiser starts the library on the
 * first open.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfFacile;

/// <summary>Liaison native avec pdfium.</summary>
internal static class Natif
{
    const string D = "pdfium";
    /// <summary>
    /// Set after the first FPDF_InitLibrary call, and only touched inside Ouvrir's lock, so the
    /// library starts once.
    /// </summary>
    static bool pret;
    [DllImport(D)] public static extern void FPDF_InitLibrary();
    [DllImport(D, CharSet = CharSet.Ansi)]
    public static extern nint FPDF_LoadMemDocument(nint data, int size, string? password);
    [DllImport(D)] public static extern void FPDF_CloseDocument(nint doc);
    [DllImport(D)] public static extern uint FPDF_GetLastError();
    [DllImport(D)] public static extern int FPDF_GetPageCount(nint doc);
    [DllImport(D)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(D)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(D)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(D)] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(D)] public static extern nint FPDFBitmap_CreateEx(int w, int h, int format, nint buffer, int stride);
    [DllImport(D)] public static extern void FPDFBitmap_Destroy(nint bmp);
    [DllImport(D)] public static extern int FPDFBitmap_FillRect(nint bmp, int left, int top, int w, int h, uint color);
    [DllImport(D)] public static extern void FPDF_RenderPageBitmap(nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(D)] public static extern int FPDF_DeviceToPage(nint page, int sx, int sy, int w, int h, int rotate, int dx, int dy, out double px, out double py);
    [DllImport(D)] public static extern int FPDF_PageToDevice(nint page, int sx, int sy, int w, int h, int rotate, double px, double py, out int dx, out int dy);
    [DllImport(D)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint info);
    [DllImport(D)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
    [DllImport(D)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(D)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    [DllImport(D)] public static extern void FPDF_FFLDraw(nint form, nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(D)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(D)] public static extern void FPDFText_ClosePage(nint text);
    [DllImport(D)] public static extern int FPDFText_CountChars(nint text);
    [DllImport(D)] public static extern uint FPDFText_GetUnicode(nint text, int index);
    [DllImport(D)] public static extern int FPDFText_GetCharBox(nint text, int index, out double left, out double right, out double bottom, out double top);

    public static void Initialiser()
    {
        if (pret) return;
        FPDF_InitLibrary();
        pret = true;
    }
}

/// <summary>Une lettre rendue, zone en pdf, origine en haut à gauche.</summary>
public readonly record struct Lettre(char C, double X, double Y, double L, double H);

/// <summary>Un document ouvert par pdfium, on vide la mémoire à Dispose.</summary>
public sealed class PdfiumDoc : IDisposable
{
    // pdfium ne veut pas du parallèle du tout, surtout le formulaire,
    // un seul à la fois pour tout le programme.
    public static readonly object Verrou = new();
    nint doc;
    nint donnees;
    nint form;
    nint infoForm;
    public int Pages { get; }
    /// <summary>
    /// Width and height of each page in PDF points, read once at construction. Taille, VersPdf and
    /// Texte index it directly, so a page outside 0 to Pages−1 throws.
    /// </summary>
    readonly (double L, double H)[] tailles;
    /// <summary>
    /// Side of the virtual square device grid used for conversions. pdfium gives integer device
    /// coordinates, so this size keeps rounding near 0.006 pt on a 612-point page.
    /// </summary>
    const int Grand = 100000;

    unsafe PdfiumDoc(nint doc, nint donnees)
    {
        this.doc = doc;
        this.donnees = donnees;
        Pages = Natif.FPDF_GetPageCount(doc);
        tailles = new (double, double)[Pages];
        for (var i = 0; i < Pages; i++)
        {
            var p = Natif.FPDF_LoadPage(doc, i);
            // A page pdfium cannot load still gets a size of 612 by 792 points, so every index has
            // an entry.
            tailles[i] = p == 0 ? (612, 792) : (Natif.FPDF_GetPageWidthF(p), Natif.FPDF_GetPageHeightF(p));
            if (p != 0) Natif.FPDF_ClosePage(p);
        }

        // Champs de formulaire, dessinés par pdfium à l'affichage.
        infoForm = Marshal.AllocHGlobal(512);
        // The zeroed block leaves every form callback null, and the first 32-bit field, the
        // structure version, is set to 1.
        new Span<byte>((void*)infoForm, 512).Clear();
        Marshal.WriteInt32(infoForm, 1);
        form = Natif.FPDFDOC_InitFormFillEnvironment(doc, infoForm);
    }

    /// <summary>
    /// When pdfium refuses the file, the copied bytes are freed, erreur holds pdfium's last error
    /// code and the result is null. On success erreur is 0 and the new object owns both the memory
    /// and the handle.
    /// </summary>
    public static PdfiumDoc? Ouvrir(byte[] octets, string? motDePasse, out uint erreur)
    {
        lock (Verrou)
        {
            Natif.Initialiser();
            // La mémoire reste vivante tout du long, on la garde à part.
            var ptr = Marshal.AllocHGlobal(octets.Length);
            Marshal.Copy(octets, 0, ptr, octets.Length);
            var doc = Natif.FPDF_LoadMemDocument(ptr, octets.Length, motDePasse);
            if (doc == 0)
            {
                erreur = Natif.FPDF_GetLastError();
                Marshal.FreeHGlobal(ptr);
                return null;
            }
            erreur = 0;
            return new PdfiumDoc(doc, ptr);
        }
    }

    public (double L, double H) Taille(int page) => tailles[page];

    /// <summary>Page rendue, BGRA du haut en bas, sur fond blanc.</summary>
    public byte[]? Dessiner(int page, int largeur, int hauteur)
    {
        lock (Verrou)
        {
            if (doc == 0) return null;
            var px = new byte[largeur * hauteur * 4];
            // Le tas change d'adresse quand il bouge, Alloc le cale le temps du rendu.
            var pince = GCHandle.Alloc(px, GCHandleType.Pinned);
            try
            {
                // Format 4 is pdfium's BGRA layout, and a stride of largeur × 4 bytes leaves no
                // row padding, so pdfium writes straight into the pinned array row by row from the
                // top.
                var bmp = Natif.FPDFBitmap_CreateEx(largeur, hauteur, 4, pince.AddrOfPinnedObject(), largeur * 4);
                Natif.FPDFBitmap_FillRect(bmp, 0, 0, largeur, hauteur, 0xFFFFFFFFu);
                var p = Natif.FPDF_LoadPage(doc, page);
                if (p != 0)
                {
                    // Form fields are drawn in a second pass over the same bitmap, after the page
                    // content and between the load and close notifications. Flag 0x01 includes
                    // annotations in both passes.
                    if (form != 0) Natif.FORM_OnAfterLoadPage(p, form);
                    Natif.FPDF_RenderPageBitmap(bmp, p, 0, 0, largeur, hauteur, 0, 0x01);
                    if (form != 0)
                    {
                        Natif.FPDF_FFLDraw(form, bmp, p, 0, 0, largeur, hauteur, 0, 0x01);
                        Natif.FORM_OnBeforeClosePage(p, form);
                    }
                    Natif.FPDF_ClosePage(p);
                }
                Natif.FPDFBitmap_Destroy(bmp);
            }
            finally { pince.Free(); }
            return px;
        }
    }

    /// <summary>
    /// Coefficients pour passer d'une position sur la page rendue aux
    /// coordonnées du pdf, mesurés sur une grille de pixels très grande.
    /// </summary>
    public double[] VersPdf(int page)
    {
        lock (Verrou)
        {
            var (L, H) = tailles[page];
            var p = Natif.FPDF_LoadPage(doc, page);
            // A page that pdfium cannot load, or a closed document, maps as an unrotated page.
            if (p == 0) return [1, 0, 0, -1, 0, H];
            try
            {
                // The top-left, top-right and bottom-left corners of the Grand grid become PDF
                // points, and dividing their differences by L and H gives [a, b, c, d, e, f] with
                // pdfX = a·u + c·v + e and pdfY = b·u + d·v + f, where u runs from 0 to L and v
                // from 0 to H.
                Natif.FPDF_DeviceToPage(p, 0, 0, Grand, Grand, 0, 0, 0, out var ox, out var oy);
                Natif.FPDF_DeviceToPage(p, 0, 0, Grand, Grand, 0, Grand, 0, out var bx, out var by);
                Natif.FPDF_DeviceToPage(p, 0, 0, Grand, Grand, 0, 0, Grand, out var cx, out var cy);
                // For an unrotated 612 × 792 page the corners come back as (0, 792), (612, 792)
                // and (0, 0), which gives [1, 0, 0, −1, 0, 792], the same as the fallback.
                return [(bx - ox) / L, (by - oy) / L, (cx - ox) / H, (cy - oy) / H, ox, oy];
            }
            finally { Natif.FPDF_ClosePage(p); }
        }
    }

    /// <summary>Lettres de la page, boîtes en point pdf.</summary>
    public List<Lettre> Texte(int page)
    {
        var res = new List<Lettre>();
        lock (Verrou)
        {
            var (L, H) = tailles[page];
            var p = Natif.FPDF_LoadPage(doc, page);
            if (p == 0) return res;
            var t = Natif.FPDFText_LoadPage(p);
            if (t != 0)
            {
                var n = Natif.FPDFText_CountChars(t);
                for (var i = 0; i < n; i++)
                {
                    var c = (char)Natif.FPDFText_GetUnicode(t, i);
                    Natif.FPDFText_GetCharBox(t, i, out var g, out var d, out var b, out var h);
                    // The box's top-left and bottom-right corners go onto the Grand grid and are
                    // scaled back by L and H into top-left-origin page units. Min and Max keep the
                    // box ordered however the page turns the corners.
                    Natif.FPDF_PageToDevice(p, 0, 0, Grand, Grand, 0, g, h, out var x1, out var y1);
                    Natif.FPDF_PageToDevice(p, 0, 0, Grand, Grand, 0, d, b, out var x2, out var y2);
                    // For example, on an unrotated 612 × 792 page, left 72 and top 720 map to
                    // device x ≈ 11764 and y ≈ 9090, which scale back to about 72 and 72.
                    var x = Math.Min(x1, x2) * L / Grand;
                    var x3 = Math.Max(x1, x2) * L / Grand;
                    var y = Math.Min(y1, y2) * H / Grand;
                    var y3 = Math.Max(y1, y2) * H / Grand;
                    res.Add(new Lettre(c, x, y, x3 - x, y3 - y));
                }
                Natif.FPDFText_ClosePage(t);
            }
            Natif.FPDF_ClosePage(p);
        }
        return res;
    }

    /// <summary>Page de lettres en chaîne, un espace pour les absentes.</summary>
    public static string Chaine(List<Lettre> lettres)
    {
        var s = new StringBuilder(lettres.Count);
        // Each Lettre yields exactly one character, so index i of the string matches lettres[i].
        foreach (var lettre in lettres) s.Append(lettre.C == '\0' ? ' ' : lettre.C);
        return s.ToString();
    }

    public void Dispose()
    {
        lock (Verrou)
        {
            // The form environment is exited before the document closes, and the byte copy is
            // freed only afterwards because the document reads from it. Each handle is zeroed, so
            // a second Dispose does nothing and Dessiner then returns null.
            if (form != 0) { Natif.FPDFDOC_ExitFormFillEnvironment(form); form = 0; }
            if (doc != 0) { Natif.FPDF_CloseDocument(doc); doc = 0; }
            if (donnees != 0) { Marshal.FreeHGlobal(donnees); donnees = 0; }
            if (infoForm != 0) { Marshal.FreeHGlobal(infoForm); infoForm = 0; }
        }
    }
}
