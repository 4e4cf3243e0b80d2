/*
 * Holds the interface texts in French and English and serves them in the selected language.
 * Choisir sets the shared static index into Langues and the matching Canadian culture, and every
 * later lookup reads that state. T finds a key in Textes and returns the selected language's text;
 * it falls back to the French text, or to the key itself. On macOS it also turns Ctrl+ into Cmd+.
 * F also fills the {n} placeholders, formatting numbers with the selected culture, so
 * L.F("statut.page", 3, 12) gives "Page 3 sur 12" in French. Verifier is a check pass: it writes a
 * report of gaps and placeholder mismatches in the table and returns how many it found.
 */
using System.Globalization;
namespace PdfFacile;
/// <summary>Langues de l'application. Le français vient en premier : c'est la base.</summary>
public static class L
{
    /// <summary>
    /// Fixes the column order of every Textes entry: position 0 is French and position 1 is
    /// English. indice points into this array and into each text array at the same time, so the two
    /// must keep the same order. Verifier expects each entry to have exactly as many texts as this
    /// array has languages, currently two.
    /// </summary>
    public static readonly (string Code, string Nom)[] Langues = { ("fr","Français"), ("en","English") };

    /// <summary>
    /// The culture that F formats with. It starts as fr-CA, which matches indice starting at 0
    /// (French), so texts and numbers agree even before Choisir runs. Only Choisir changes it
    /// afterwards.
    /// </summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("fr-CA");

    /// <summary>Le code de la langue qui sert : « fr » ou « en ».</summary>
    public static string Code => Langues[indice].Code;
    /// <summary>
    /// The shared index used by Code, Brut and Verifier's report. Its default of 0 selects French
    /// until Choisir is called. Choisir only ever stores a value found in Langues or the literal 1,
    /// so it stays a valid position in Langues.
    /// </summary>
    static int indice;

    /// <summary>Code « fr » ou « en ».</summary>
    public static void Choisir(string? code)
    {
        // A null, empty or blank code falls back to the system's UI language, reduced to its
        // two-letter code. A system running in fr-FR therefore yields "fr", and one in en-US
        // yields "en".
        if (string.IsNullOrWhiteSpace(code))
            code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The match is exact and case-sensitive against the codes in Langues, so "FR" or "fr-CA"
        // gives -1 here, just as an unlisted language such as "de" does.
        int i = Array.FindIndex(Langues, l => l.Code == code);
        // Any code not found selects index 1, which is English, not the French base. A
        // German-language system or a mistyped code therefore gets English texts.
        indice = i >= 0 ? i : 1;
        // Les nombres, les prix et les dates en français du Canada : virgule décimale, espace
        // pour les milliers (1 234,56) et $ après le montant (4,99 $).
        Culture = CultureInfo.GetCultureInfo(Code == "fr" ? "fr-CA" : "en-CA");
    }

    /// <summary>Le texte dans la langue choisie. Sur un Mac, « Ctrl+ » y devient « Cmd+ ».</summary>
    public static string T(string cle)
    {
        // Brut does the lookup and the language fallback; this method only adapts the key names
        // shown in the text to the platform.
        string s = Brut(cle);
        // The replacement is a plain substring swap over the whole text. The English "Open a PDF
        // (Ctrl+O)" therefore becomes "Open a PDF (Cmd+O)" on a Mac, and every Ctrl+ in the
        // multi-line shortcuts help is changed as well. Brut keeps the unchanged form.
        return OperatingSystem.IsMacOS() ? s.Replace("Ctrl+", "Cmd+") : s;
    }

    /// <summary>Le texte tel qu'il est écrit, la touche incluse (« Ctrl+O ») : pour vérifier, et
    /// pour récupérer la touche à mettre sur un bouton.</summary>
    static string Brut(string cle)
    {
        // An unknown key is returned as is, so the screen shows something like "aide.xyz" rather
        // than failing. Existe lets callers test a key first, and Verifier's tool pass exists to
        // catch keys of this kind before they show.
        if (!Textes.TryGetValue(cle, out var v)) return cle;
        // Takes the text in the selected column only when the array is long enough and that text
        // is not empty. Otherwise it uses the French text at position 0. Every entry in Textes has
        // its French text first, so a missing or empty English text shows French rather than
        // nothing.
        return v.Length > indice && v[indice].Length > 0 ? v[indice] : v[0];
    }

    /// <summary>Texte avec ses trous remplis : L.F("question.enregistrer", nom).</summary>
    public static string F(string cle, params object[] valeurs)
        => string.Format(Culture, T(cle), valeurs);

    /// <summary>Pour la vérification : aucun texte qui manque, et les trous (# {0}) semblables
    /// dans les deux langues. Le rapport s'écrit dans r.</summary>
    public static int Verifier(System.Text.StringBuilder r)
    {
        // Counts every problem found. A single key can add more than one fault when several
        // languages disagree with French, and each missing tool entry adds one.
        int fautes = 0;
        // The dictionary is walked in its own enumeration order, so the report lines follow that
        // order and are not sorted by key.
        foreach (var (cle, v) in Textes)
        {
            // An entry is faulty when it has more or fewer texts than there are languages, or when
            // any of its texts is empty. With two languages, an entry with a single text or with
            // an empty English text is caught here.
            if (v.Length != Langues.Length || v.Any(x => x.Length == 0))
            {
                // The report shows only the array length, so an entry that has both texts but one
                // of them empty is reported as "2 langue(s)".
                r.AppendLine($"  {cle} : {v.Length} langue(s)");
                fautes++;
                // Skips the placeholder comparison for this entry, because a language may be
                // absent or empty and would give a false placeholder mismatch on top of the fault
                // already counted.
                continue;
            }
            // The French text is the reference. For "Page {0} sur {1}" the set is "{0},{1}", and
            // every other language must produce exactly the same string.
            var trous = Trous(v[0]);
            // Starts at 1 because position 0 is the reference itself. Each language that differs
            // is reported and counted on its own.
            for (int i = 1; i < v.Length; i++)
                if (Trous(v[i]) != trous)
                {
                    // Shows the language code and both placeholder sets, so an English text that
                    // lost {1} would read "{0} au lieu de {0},{1}". Writing the English text with
                    // {1} before {0} does not trigger this, because Trous sorts the placeholders.
                    r.AppendLine($"  {cle} [{Langues[i].Code}] : {Trous(v[i])} au lieu de {trous}");
                    // A placeholder mismatch matters because F passes the same arguments whatever
                    // the language. A text that uses a placeholder its French reference lacks can
                    // make string.Format throw, and a text that drops one silently loses a value.
                    fautes++;
                }
        }
        // Tous les outils et leur aide. Un outil dont l'aide manque s'afficherait vide dans
        // la barre d'informations : le texte montrerait la clé, et personne ne le verrait.
        foreach (var cle in Enum.GetNames<Outil>())
            foreach (var p in new[] { "outil.", "aide." })
                if (!Textes.ContainsKey(p + cle.ToLowerInvariant()))
                { r.AppendLine($"  manque {p}{cle.ToLowerInvariant()}"); fautes++; }
        // The summary line comes after every detail line, including those from the tool pass that
        // checks both an outil. and an aide. key for each lowercased name of Outil. A return value
        // of 0 means the table passed every check.
        r.AppendLine($"Textes : {Textes.Count}, {fautes} faute(s)");
        return fautes;
    }

    /// <summary>
    /// T returns the key itself for a missing entry, so a caller that must know whether a text
    /// really exists needs this separate test.
    /// </summary>
    public static bool Existe(string cle) => Textes.ContainsKey(cle);

    /// <summary>
    /// Collects the placeholders of one text as a sorted, duplicate-free, comma-joined string, so
    /// texts compare by which placeholders they use, not by order or repetition. "{1} ... {0} ...
    /// {0}" and "{0} ... {1}" both give "{0},{1}". The pattern takes a single digit between braces
    /// with nothing else inside, so a placeholder with a format such as "{0:N2}" or a two-digit
    /// index such as "{10}" is not collected. A text without placeholders gives an empty string.
    /// </summary>
    static string Trous(string s)
        => string.Join(",", System.Text.RegularExpressions.Regex.Matches(s, @"\{\d\}")
            .Select(m => m.Value).Distinct().Order());

    // Chaque texte : {Français, English}.
    static readonly Dictionary<string, string[]> Textes = new()
    {
        ["bouton.ok"]=new[]{"OK","OK"}, ["bouton.oui"]=new[]{"Oui","Yes"}, ["bouton.non"]=new[]{"Non","No"},
        ["bouton.annuler"]=new[]{"Annuler","Cancel"}, ["bouton.enregistrer"]=new[]{"Enregistrer","Save"},
        ["bouton.nePas"]=new[]{"Ne pas enregistrer","Don't save"}, ["bouton.assembler"]=new[]{"Les assembler","Combine them"},
        ["bouton.premierSeul"]=new[]{"Ouvrir le premier","Open the first one"}, ["bouton.creer"]=new[]{"Créer","Create"},
        ["bouton.effacer"]=new[]{"Effacer","Clear"}, ["bouton.garderSignature"]=new[]{"Garder cette signature","Keep this signature"},
        ["bouton.nouvelleSignature"]=new[]{"Dessiner une nouvelle signature","Draw a new signature"},
        ["bouton.separer"]=new[]{"Séparer","Split"}, ["mdp.encore"]=new[]{"Le même mot de passe encore une fois","The same password again"},
        ["mdp.pareil"]=new[]{"Les deux mots de passe ne sont pas pareils.","The two passwords don't match."},

        ["accueil.sous"]=new[]{"Lire, modifier, signer et créer des PDF","Read, edit, sign and create PDFs"},
        ["accueil.ouvrir"]=new[]{"Ouvrir un PDF","Open a PDF"}, ["accueil.ouvrir.detail"]=new[]{"Pour le lire, le modifier ou le remplir","To read, edit or fill it in"},
        ["accueil.nouveau"]=new[]{"Nouveau PDF vide","New blank PDF"}, ["accueil.nouveau.detail"]=new[]{"Des pages blanches où écrire","Blank pages to write on"},
        ["accueil.images"]=new[]{"PDF à partir d'images","PDF from images"}, ["accueil.images.detail"]=new[]{"Photos, numérisations : une par page","Photos, scans: one per page"},
        ["accueil.document"]=new[]{"PDF à partir d'un document","PDF from a document"}, ["accueil.document.detail"]=new[]{"Word, Excel, PowerPoint, texte…","Word, Excel, PowerPoint, text…"},
        ["accueil.assembler"]=new[]{"Assembler plusieurs PDF","Combine several PDFs"}, ["accueil.assembler.detail"]=new[]{"Les mettre bout à bout en un seul","Join them into one file"},
        ["accueil.signer"]=new[]{"Signer un PDF","Sign a PDF"}, ["accueil.signer.detail"]=new[]{"Ouvrir un PDF et y poser sa signature","Open a PDF and add your signature"},
        ["accueil.glisser"]=new[]{"Vous pouvez aussi glisser un PDF, des images ou un document dans cette fenêtre.","You can also drop a PDF, images or a document onto this window."},
        ["accueil.recents"]=new[]{"Ouverts récemment","Recently opened"},
        ["accueil.bientot"]=new[]{"Pour signer : ouvrez le PDF, puis prenez l'outil Signature (S) et cliquez sur la page.","To sign: open the PDF, then pick the Signature tool (S) and click on the page."},

        ["barre.ouvrir"]=new[]{"Ouvrir","Open"}, ["barre.enregistrer"]=new[]{"Enregistrer","Save"},
        ["barre.annuler"]=new[]{"Annuler","Undo"}, ["barre.refaire"]=new[]{"Rétablir","Redo"},
        ["bulle.ouvrir"]=new[]{"Ouvrir un PDF (Ctrl+O)","Open a PDF (Ctrl+O)"},
        ["bulle.enregistrer"]=new[]{"Enregistrer le PDF (Ctrl+S)","Save the PDF (Ctrl+S)"},
        ["bulle.annuler"]=new[]{"Annuler le dernier changement (Ctrl+Z)","Undo the last change (Ctrl+Z)"},
        ["bulle.refaire"]=new[]{"Rétablir ce qui a été annulé (Ctrl+Y)","Redo what was undone (Ctrl+Y)"},
        ["bulle.selection"]=new[]{"Choisir, déplacer et agrandir ce qui a été ajouté (V)","Pick, move and resize what you added (V)"},
        ["bulle.texte"]=new[]{"Écrire du texte sur la page (T)","Write text on the page (T)"},
        ["bulle.surligner"]=new[]{"Surligner du texte (H)","Highlight text (H)"},
        ["bulle.dessin"]=new[]{"Dessiner à main levée (D)","Draw freehand (D)"},
        ["bulle.formes"]=new[]{"Rectangle, ellipse, ligne ou flèche","Rectangle, ellipse, line or arrow"},
        ["bulle.blanc"]=new[]{"Effacer une zone en la couvrant de blanc (B)","Erase an area by covering it with white (B)"},
        ["bulle.cacher"]=new[]{"Cacher pour de bon un texte confidentiel (C)","Permanently hide confidential text (C)"},
        ["bulle.image"]=new[]{"Ajouter une image ou un logo (I)","Add an image or a logo (I)"},
        ["bulle.signature"]=new[]{"Poser votre signature (S)","Place your signature (S)"},
        ["bulle.largeur"]=new[]{"Pages à la largeur de la fenêtre","Fit pages to the window width"},
        ["bulle.pageEntiere"]=new[]{"Voir la page entière","Show the whole page"},
        ["bulle.fondBlanc"]=new[]{"Un fond blanc cache ce qu'il y a dessous : pratique pour corriger un mot du PDF.","A white background hides what is underneath: handy to fix a word in the PDF."},
        ["recherche.indice"]=new[]{"Rechercher dans le PDF","Search in the PDF"},
        ["zoom.largeur"]=new[]{"Largeur","Width"}, ["zoom.page"]=new[]{"Page","Page"},

        ["outil.selection"]=new[]{"Choisir","Select"}, ["outil.texte"]=new[]{"Texte","Text"},
        ["outil.surligner"]=new[]{"Surligner","Highlight"}, ["outil.dessin"]=new[]{"Dessiner","Draw"},
        ["outil.formes"]=new[]{"Formes","Shapes"}, ["outil.rectangle"]=new[]{"Rectangle","Rectangle"},
        ["outil.ellipse"]=new[]{"Ellipse","Ellipse"}, ["outil.ligne"]=new[]{"Ligne","Line"}, ["outil.fleche"]=new[]{"Flèche","Arrow"},
        ["outil.blanc"]=new[]{"Effaceur","Eraser"}, ["outil.cacher"]=new[]{"Cacher","Redact"},
        ["outil.image"]=new[]{"Image","Image"}, ["outil.signature"]=new[]{"Signature","Signature"},

        ["aide.selection"]=new[]{"Cliquez sur un texte, un dessin ou une image que vous avez ajouté pour le déplacer. Tirez un coin pour l'agrandir. Touche Suppr pour l'enlever.","Click a text, drawing or image you added to move it. Drag a corner to resize it. Press Delete to remove it."},
        ["aide.texte"]=new[]{"Cliquez sur la page à l'endroit où écrire. Ctrl+Entrée ou un clic ailleurs pour terminer. Pour changer un mot du PDF, cochez « Fond blanc » et écrivez par-dessus.","Click on the page where you want to write. Ctrl+Enter or click elsewhere to finish. To change a word of the PDF, tick “White background” and write over it."},
        ["aide.surligner"]=new[]{"Glissez la souris sur le texte à surligner. Là où il n'y a pas de texte, vous faites un rectangle de couleur.","Drag over the text to highlight. Where there is no text, you draw a colored box."},
        ["aide.dessin"]=new[]{"Dessinez en tenant le bouton de la souris enfoncé.","Draw while holding the mouse button down."},
        ["aide.rectangle"]=new[]{"Glissez pour tracer le rectangle. Maj : un carré.","Drag to draw the rectangle. Shift: a square."},
        ["aide.ellipse"]=new[]{"Glissez pour tracer l'ellipse. Maj : un cercle.","Drag to draw the ellipse. Shift: a circle."},
        ["aide.ligne"]=new[]{"Glissez pour tracer la ligne. Maj : droite ou à 45°.","Drag to draw the line. Shift: straight or at 45°."},
        ["aide.fleche"]=new[]{"Glissez pour tracer la flèche, de son départ vers sa pointe.","Drag to draw the arrow, from its start to its tip."},
        ["aide.blanc"]=new[]{"Glissez sur une zone pour la couvrir de blanc. Le texte reste dans le fichier, dessous : pour un texte confidentiel, prenez plutôt « Cacher ».","Drag over an area to cover it with white. The text stays in the file underneath: for confidential text, use “Redact” instead."},
        ["aide.cacher"]=new[]{"Glissez sur ce qu'il faut cacher. À l'enregistrement, la page devient une image et le texte caché disparaît vraiment du fichier.","Drag over what must be hidden. When saving, the page becomes an image and the hidden text is really removed from the file."},
        ["aide.image"]=new[]{"Cliquez sur la page à l'endroit où mettre l'image, puis choisissez-la. Tirez un coin pour changer sa taille.","Click on the page where the image should go, then pick it. Drag a corner to change its size."},
        ["aide.signature"]=new[]{"Cliquez sur la page à l'endroit où signer. Tirez un coin ensuite pour l'agrandir ou la rapetisser.","Click on the page where you want to sign. Then drag a corner to make it bigger or smaller."},
        ["aide.objet"]=new[]{"Glissez pour le déplacer, tirez un coin pour changer sa taille (Maj : sans garder les proportions). Les flèches du clavier le poussent un peu.","Drag to move it, drag a corner to resize it (Shift: free proportions). Arrow keys nudge it."},
        ["aide.objetFixe"]=new[]{"Glissez pour le déplacer. Les flèches du clavier le poussent un peu.","Drag to move it. Arrow keys nudge it."},
        ["aide.objetTexte"]=new[]{"Double-cliquez (ou Entrée) pour changer le texte. Glissez pour le déplacer.","Double-click (or Enter) to change the text. Drag to move it."},
        ["objet.texte"]=new[]{"Texte choisi","Selected text"}, ["objet.surligneur"]=new[]{"Surlignage choisi","Selected highlight"},
        ["objet.dessin"]=new[]{"Dessin choisi","Selected drawing"}, ["objet.signature"]=new[]{"Signature choisie","Selected signature"},
        ["objet.image"]=new[]{"Image choisie","Selected image"}, ["objet.cacher"]=new[]{"Zone cachée","Redacted area"},
        ["objet.blanc"]=new[]{"Zone effacée","Erased area"}, ["objet.forme"]=new[]{"Forme choisie","Selected shape"},

        ["reglage.police"]=new[]{"Police","Font"}, ["reglage.taille"]=new[]{"Taille","Size"},
        ["reglage.gras"]=new[]{"Gras","Bold"}, ["reglage.italique"]=new[]{"Italique","Italic"},
        ["reglage.fondBlanc"]=new[]{"Fond blanc","White background"}, ["reglage.couleur"]=new[]{"Couleur","Color"},
        ["reglage.epaisseur"]=new[]{"Épaisseur du trait","Line width"}, ["reglage.plein"]=new[]{"Rempli de couleur","Filled with color"},
        ["reglage.maSignature"]=new[]{"Votre signature","Your signature"},

        ["form.titre"]=new[]{"Formulaire ({0} champs)","Form ({0} fields)"},
        ["form.aide"]=new[]{"Remplissez les champs ici. Cliquer sur un champ de la page vous amène à sa case.","Fill in the fields here. Clicking a field on the page takes you to its box."},
        ["signature.titre"]=new[]{"Votre signature","Your signature"},
        ["signature.aide"]=new[]{"Signez dans le cadre blanc avec la souris (ou le doigt sur un écran tactile). Elle sera gardée pour la prochaine fois.","Sign in the white box with the mouse (or your finger on a touch screen). It will be kept for next time."},
        ["nouveau.titre"]=new[]{"Nouveau PDF vide","New blank PDF"}, ["nouveau.format"]=new[]{"Format des pages","Page size"},
        ["nouveau.portrait"]=new[]{"Portrait","Portrait"}, ["nouveau.paysage"]=new[]{"Paysage","Landscape"},
        ["nouveau.nombre"]=new[]{"Nombre de pages","Number of pages"},
        ["format.lettre"]=new[]{"Lettre (8,5 × 11 po)","Letter (8.5 × 11 in)"}, ["format.a4"]=new[]{"A4","A4"},
        ["format.legal"]=new[]{"Légal (8,5 × 14 po)","Legal (8.5 × 14 in)"}, ["format.a5"]=new[]{"A5","A5"},
        ["format.image"]=new[]{"À la taille de l'image","Same size as the image"},

        ["separer.titre"]=new[]{"Séparer en plusieurs PDF","Split into several PDFs"},
        ["separer.aide"]=new[]{"Ce PDF a {0} pages. Comment le séparer ?","This PDF has {0} pages. How should it be split?"},
        ["separer.une"]=new[]{"Une page par fichier","One page per file"}, ["separer.groupes"]=new[]{"Par groupes de","In groups of"},
        ["separer.plages"]=new[]{"Selon ces pages :","By these pages:"},
        ["separer.erreur"]=new[]{"Écrivez des pages entre 1 et {0}, comme 1-3, 4-10, 12.","Type pages between 1 and {0}, like 1-3, 4-10, 12."},

        ["menu.fichier"]=new[]{"_Fichier","_File"}, ["menu.nouveau"]=new[]{"Nouveau PDF vide…","New blank PDF…"},
        ["menu.ouvrir"]=new[]{"Ouvrir…","Open…"}, ["menu.recents"]=new[]{"Ouverts récemment","Recent files"},
        ["menu.aucunRecent"]=new[]{"(aucun)","(none)"},
        ["menu.depuisImages"]=new[]{"Créer un PDF à partir d'images…","Create a PDF from images…"},
        ["menu.depuisDocument"]=new[]{"Créer un PDF à partir d'un document…","Create a PDF from a document…"},
        ["menu.assembler"]=new[]{"Assembler plusieurs PDF…","Combine several PDFs…"},
        ["menu.enregistrer"]=new[]{"Enregistrer","Save"}, ["menu.enregistrerSous"]=new[]{"Enregistrer sous…","Save as…"},
        ["menu.separer"]=new[]{"Séparer en plusieurs PDF…","Split into several PDFs…"},
        ["menu.exporterImages"]=new[]{"Enregistrer les pages en images…","Save pages as images…"},
        ["menu.exporterTexte"]=new[]{"Enregistrer le texte…","Save the text…"},
        ["menu.proteger"]=new[]{"Protéger par un mot de passe…","Protect with a password…"},
        ["menu.imprimer"]=new[]{"Imprimer…","Print…"}, ["menu.fermer"]=new[]{"Fermer le PDF","Close the PDF"}, ["menu.quitter"]=new[]{"Quitter","Quit"},
        ["menu.edition"]=new[]{"É_dition","_Edit"}, ["menu.annuler"]=new[]{"Annuler","Undo"}, ["menu.refaire"]=new[]{"Rétablir","Redo"},
        ["menu.copier"]=new[]{"Copier","Copy"}, ["menu.coller"]=new[]{"Coller","Paste"}, ["menu.supprimerObjet"]=new[]{"Supprimer","Delete"},
        ["menu.rechercher"]=new[]{"Rechercher…","Find…"}, ["menu.copierTexte"]=new[]{"Copier le texte de la page","Copy the page text"},
        ["menu.modifierTexte"]=new[]{"Modifier le texte","Edit the text"},
        ["menu.premierPlan"]=new[]{"Mettre devant","Bring to front"}, ["menu.arrierePlan"]=new[]{"Mettre derrière","Send to back"},
        ["menu.pages"]=new[]{"_Pages","_Pages"}, ["menu.tournerDroite"]=new[]{"Tourner à droite","Rotate right"},
        ["menu.tournerGauche"]=new[]{"Tourner à gauche","Rotate left"}, ["menu.pageBlanche"]=new[]{"Ajouter une page blanche","Add a blank page"},
        ["menu.pageBlancheApres"]=new[]{"Ajouter une page blanche après","Add a blank page after"},
        ["menu.insererPdf"]=new[]{"Insérer un autre PDF après…","Insert another PDF after…"},
        ["menu.insererImages"]=new[]{"Insérer des images après…","Insert images after…"},
        ["menu.dupliquer"]=new[]{"Dupliquer","Duplicate"}, ["menu.monter"]=new[]{"Monter","Move up"}, ["menu.descendre"]=new[]{"Descendre","Move down"},
        ["menu.extraire"]=new[]{"Enregistrer ces pages à part…","Save these pages separately…"},
        ["menu.supprimerPages"]=new[]{"Supprimer ces pages","Delete these pages"},
        ["menu.allerA"]=new[]{"Aller à la page…","Go to page…"},
        ["menu.outils"]=new[]{"_Outils","_Tools"}, ["menu.nouvelleSignature"]=new[]{"Dessiner ma signature…","Draw my signature…"},
        ["menu.affichage"]=new[]{"_Affichage","_View"}, ["menu.zoomPlus"]=new[]{"Agrandir","Zoom in"}, ["menu.zoomMoins"]=new[]{"Rapetisser","Zoom out"},
        ["menu.tailleReelle"]=new[]{"Taille réelle","Actual size"}, ["menu.largeur"]=new[]{"À la largeur de la fenêtre","Fit width"},
        ["menu.pageEntiere"]=new[]{"Page entière","Whole page"},
        ["menu.theme"]=new[]{"Couleurs","Colors"}, ["menu.langue"]=new[]{"Langue","Language"},
        ["menu.aide"]=new[]{"Aid_e","_Help"}, ["menu.raccourcis"]=new[]{"Raccourcis clavier","Keyboard shortcuts"},
        ["menu.site"]=new[]{"Site de PDF Facile","PDF Facile website"}, ["menu.apropos"]=new[]{"À propos","About"},

        ["theme.clair"]=new[]{"Clair","Light"}, ["theme.bleu"]=new[]{"Bleu nuit","Night blue"}, ["theme.sombre"]=new[]{"Sombre","Dark"},

        ["aide.apropos"]=new[]{"PDF Facile {0}\n\nLire, modifier, signer et créer des PDF, gratuitement.\nLes logiciels de Cynovia : melderio.ca\n\nAffichage des PDF : PDFium (licence BSD).\nÉcriture des PDF : PDFsharp (licence MIT).","PDF Facile {0}\n\nRead, edit, sign and create PDFs, for free.\nLes logiciels de Cynovia: melderio.ca\n\nPDF display: PDFium (BSD license).\nPDF writing: PDFsharp (MIT license)."},
        ["aide.raccourcis"]=new[]{"Ctrl+O : ouvrir     Ctrl+S : enregistrer     Ctrl+P : imprimer\nCtrl+Z : annuler     Ctrl+Y : rétablir\nCtrl+F : rechercher (Entrée = suivant, Maj+Entrée = précédent)\nCtrl+G : aller à une page     Page préc. / Page suiv. : changer de page\nCtrl+molette, Ctrl+plus, Ctrl+moins : zoom     Ctrl+0 : taille réelle\nCtrl+R : tourner la page\nAlt+haut / Alt+bas : déplacer la page\n\nOutils : V choisir, T texte, H surligner, D dessiner, R rectangle, E ellipse, L ligne, F flèche, B effaceur, C cacher, I image, S signature\nSuppr : enlever ce qui est choisi     Flèches : le pousser (Maj = plus loin)\nÉchap : revenir à l'outil Choisir","Ctrl+O: open     Ctrl+S: save     Ctrl+P: print\nCtrl+Z: undo     Ctrl+Y: redo\nCtrl+F: find (Enter = next, Shift+Enter = previous)\nCtrl+G: go to a page     Page Up / Page Down: change page\nCtrl+wheel, Ctrl+plus, Ctrl+minus: zoom     Ctrl+0: actual size\nCtrl+R: rotate the page\nAlt+Up / Alt+Down: move the page\n\nTools: V select, T text, H highlight, D draw, R rectangle, E ellipse, L line, F arrow, B eraser, C redact, I image, S signature\nDelete: remove the selection     Arrows: nudge it (Shift = further)\nEsc: back to the Select tool"},

        ["type.pdf"]=new[]{"Fichiers PDF","PDF files"}, ["type.images"]=new[]{"Images","Images"},
        ["type.documents"]=new[]{"Documents","Documents"}, ["type.texte"]=new[]{"Texte","Text"},
        ["choix.ouvrir"]=new[]{"Ouvrir un PDF","Open a PDF"}, ["choix.image"]=new[]{"Choisir une image","Choose an image"},
        ["choix.images"]=new[]{"Choisir des images","Choose images"}, ["choix.document"]=new[]{"Choisir un document","Choose a document"},
        ["choix.assembler"]=new[]{"Choisir les PDF à assembler","Choose the PDFs to combine"},
        ["choix.inserer"]=new[]{"Choisir le PDF à insérer","Choose the PDF to insert"},
        ["choix.enregistrer"]=new[]{"Enregistrer le PDF","Save the PDF"}, ["choix.extraire"]=new[]{"Enregistrer ces pages","Save these pages"},
        ["choix.texte"]=new[]{"Enregistrer le texte","Save the text"},
        ["choix.dossierSeparer"]=new[]{"Dossier où mettre les PDF","Folder for the PDFs"},
        ["choix.dossierImages"]=new[]{"Dossier où mettre les images","Folder for the images"},

        ["doc.sansnom"]=new[]{"Nouveau PDF","New PDF"}, ["doc.nomDefaut"]=new[]{"Document.pdf","Document.pdf"}, ["doc.pages"]=new[]{"pages","pages"},
        ["question.enregistrer"]=new[]{"Enregistrer les changements de « {0} » ?","Save the changes to “{0}”?"},
        ["question.plusieursPdf"]=new[]{"Vous avez choisi {0} PDF. Faut-il les assembler en un seul ?","You picked {0} PDFs. Should they be combined into one?"},
        ["question.mdp"]=new[]{"« {0} » est protégé. Écrivez son mot de passe :","“{0}” is protected. Type its password:"},
        ["question.mdpFaux"]=new[]{"Ce n'est pas le bon mot de passe pour « {0} ». Essayez encore :","That is not the right password for “{0}”. Try again:"},
        ["question.formatImages"]=new[]{"{0} image(s). Quel format de page ?","{0} image(s). Which page size?"},
        ["question.caches"]=new[]{"Les pages qui ont des zones cachées vont devenir des images : le texte caché disparaîtra pour de bon, et le reste du texte de ces pages ne pourra plus être copié ni recherché. Continuer ?","Pages with redacted areas will become images: the hidden text will be gone for good, and the rest of the text on those pages can no longer be copied or searched. Continue?"},
        ["question.proteger"]=new[]{"Mot de passe qu'il faudra écrire pour ouvrir le PDF. Notez-le bien : personne ne pourra le retrouver.","Password needed to open the PDF. Write it down: nobody will be able to recover it."},
        ["question.protegerDeja"]=new[]{"Ce PDF a déjà un mot de passe. Écrivez le nouveau (laissez vide pour enlever la protection) :","This PDF already has a password. Type the new one (leave empty to remove the protection):"},
        ["question.allerA"]=new[]{"Aller à quelle page ? (1 à {0})","Go to which page? (1 to {0})"},

        ["statut.page"]=new[]{"Page {0} sur {1}","Page {0} of {1}"},
        ["statut.lectureSeule"]=new[]{"Lecture seule : ce PDF est protégé contre les changements","Read only: this PDF is protected against changes"},
        ["statut.protege"]=new[]{"Ce PDF sera enregistré avec un mot de passe","This PDF will be saved with a password"},
        ["statut.copie"]=new[]{"Copié. Ctrl+V pour le coller.","Copied. Ctrl+V to paste it."},
        ["statut.conversion"]=new[]{"Conversion de « {0} » en PDF…","Converting “{0}” to PDF…"},
        ["statut.assemble"]=new[]{"{0} PDF assemblés.","{0} PDFs combined."},
        ["statut.pagesAjoutees"]=new[]{"{0} page(s) ajoutée(s).","{0} page(s) added."},
        ["statut.pagesSupprimees"]=new[]{"{0} page(s) supprimée(s). Ctrl+Z pour les remettre.","{0} page(s) deleted. Ctrl+Z to bring them back."},
        ["statut.enregistre"]=new[]{"Enregistré : {0}","Saved: {0}"},
        ["statut.separe"]=new[]{"{0} PDF créés.","{0} PDFs created."},
        ["statut.exportImages"]=new[]{"Image {0} sur {1}…","Image {0} of {1}…"},
        ["statut.exporteImages"]=new[]{"{0} image(s) enregistrée(s).","{0} image(s) saved."},
        ["statut.extrait"]=new[]{"{0} page(s) enregistrée(s) dans « {1} ».","{0} page(s) saved to “{1}”."},
        ["statut.impression"]=new[]{"Envoyé à l'imprimante.","Sent to the printer."},
        ["statut.protegeEnregistrer"]=new[]{"Mot de passe prêt : il sera mis à l'enregistrement.","Password ready: it will be set when you save."},
        ["statut.sansProtection"]=new[]{"La protection sera enlevée à l'enregistrement.","The protection will be removed when you save."},
        ["statut.texteCopie"]=new[]{"Texte de la page {0} copié.","Text of page {0} copied."},
        ["recherche.rien"]=new[]{"« {0} » n'est pas dans ce PDF.","“{0}” is not in this PDF."},
        ["recherche.nombre"]=new[]{"{0} fois « {1} ».","{0} matches for “{1}”."},
        ["recherche.position"]=new[]{"Résultat {0} sur {1} (Entrée = suivant)","Match {0} of {1} (Enter = next)"},
        ["lectureSeule"]=new[]{"Ce PDF est protégé contre les changements : vous pouvez le lire et l'imprimer, mais pas le modifier.","This PDF is protected against changes: you can read and print it, but not edit it."},
        ["info.unePage"]=new[]{"Un PDF doit garder au moins une page.","A PDF must keep at least one page."},
        ["info.pasDeTexte"]=new[]{"Ce PDF ne contient pas de texte (ce sont sans doute des pages numérisées, donc des images).","This PDF has no text (the pages are probably scanned, so they are images)."},
        ["info.pasDeTextePage"]=new[]{"Cette page ne contient pas de texte à copier.","This page has no text to copy."},
        ["info.imprimer"]=new[]{"Le PDF s'ouvre dans le lecteur de PDF de l'ordinateur : imprimez-le de là (Ctrl+P).","The PDF opens in the computer's PDF reader: print it from there (Ctrl+P)."},
        ["erreur.pages"]=new[]{"Ce changement n'a pas pu être fait.","This change could not be made."},
        ["erreur.image"]=new[]{"Cette image n'a pas pu être lue.","This image could not be read."},
        ["erreur.lecture"]=new[]{"« {0} » n'a pas pu être lu.","“{0}” could not be read."},
        ["erreur.pdf"]=new[]{"« {0} » n'est pas un PDF valide, ou il est abîmé (erreur {1}).","“{0}” is not a valid PDF, or it is damaged (error {1})."},
        ["erreur.typeFichier"]=new[]{"PDF Facile ouvre les PDF, les images et les documents (Word, Excel, PowerPoint, texte).","PDF Facile opens PDFs, images and documents (Word, Excel, PowerPoint, text)."},
        ["erreur.enregistrer"]=new[]{"« {0} » n'a pas pu être enregistré. Il est peut-être ouvert dans un autre programme.","“{0}” could not be saved. It may be open in another program."},
        ["erreur.ecriture"]=new[]{"Les fichiers n'ont pas pu être écrits.","The files could not be written."},
        ["erreur.formulaire"]=new[]{"Le formulaire n'a pas pu être rempli.","The form could not be filled in."},
        ["erreur.pasOffice"]=new[]{"Pour faire un PDF à partir de ce document, il faut Microsoft Office ou LibreOffice (gratuit, libreoffice.org).","To make a PDF from this document, you need Microsoft Office or LibreOffice (free, libreoffice.org)."},
        ["erreur.conversion"]=new[]{"Le document n'a pas pu être changé en PDF.","The document could not be converted to PDF."},
    };
}
