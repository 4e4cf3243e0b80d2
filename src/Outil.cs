namespace PdfFacile;

/// <summary>Les outils de la barre ; le premier, Choisir, est celui du départ.</summary>
public enum Outil { Selection, Texte, Surligner, Dessin, Rectangle, Ellipse, Ligne, Fleche, Blanc, Cacher, Image, Signature }
