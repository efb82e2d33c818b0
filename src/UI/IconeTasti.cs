using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    public readonly struct Glifo
    {
        public enum Tipo { Tasto, Mouse, Icona, Testo }

        public readonly Tipo tipo;
        public readonly string testo;
        public readonly UiIcon icona;
        public readonly bool evidenziato;

        Glifo(Tipo tipo, string testo, UiIcon icona, bool evidenziato)
        {
            this.tipo = tipo; this.testo = testo; this.icona = icona; this.evidenziato = evidenziato;
        }

        /// <summary>Un tasto con la scritta dentro; giallo se evidenziato.</summary>
        public static Glifo Tasto(string nome, bool giallo = false) => new Glifo(Tipo.Tasto, nome, UiIcon.Empty, giallo);

        /// <summary>Un contorno di mouse con il tasto disegnato sopra.</summary>
        public static Glifo Mouse(UiIcon tasto) => new Glifo(Tipo.Mouse, null, tasto, false);

        /// <summary>Un simbolo da solo, senza scatola attorno.</summary>
        public static Glifo Icona(UiIcon icona) => new Glifo(Tipo.Icona, null, icona, false);

        /// <summary>Una parola – il "+" fra due tasti l'aggiunge da sola chi costruisce la riga.</summary>
        public static Glifo Testo(string parola) => new Glifo(Tipo.Testo, parola, UiIcon.Empty, false);
    }

    /// <summary>
    /// I tasti da premere disegnati come figure: un quadrato chiaro con il nome in grassetto,
    /// e i tasti del mouse come un contorno di mouse con il tasto in rosso.
    /// </summary>
    public static class IconeTasti
    {
        /// <summary>L'unica misura: altezza uniforme.</summary>
        public const float Altezza = 30f;

        const float Spazio = 5f;

        static readonly Color TastoChiaro = new Color(0.96f, 0.96f, 0.96f, 1f);
        static readonly Color TastoGiallo = new Color(1.0f, 0.83f, 0.16f, 1f);
        static readonly Color TestoTasto  = new Color(0.08f, 0.08f, 0.10f, 1f);
        public  static readonly Color Rosso = new Color(0.93f, 0.20f, 0.20f, 1f);

        /// <summary>
        /// Una combinazione di tasti in fila, a partire da (x, y) con un tasto accanto all'altro
        /// e un "+" in mezzo. Restituisce la larghezza occupata.
        /// </summary>
        public static float Combinazione(Transform parent, float x, float y, params Glifo[] glifi)
        {
            float inizio = x;
            for (int i = 0; i < glifi.Length; i++)
            {
                if (i > 0)
                {
                    // The "+" is 14 wide and is placed before each glyph except the first.
                    UiFactory.Place(UiFactory.CreateText("Più", parent, "+", 18, UiTheme.Text, TextAnchor.MiddleCenter, FontStyle.Bold, true).rectTransform,
                        new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(14f, Altezza));
                    x += 14f + Spazio;
                }
                x += Crea(parent, glifi[i], x, y) + Spazio;
            }
            // The trailing gap after the last glyph is removed; with no glyphs the result is minus
            // Spazio.
            return x - inizio - Spazio;
        }

        static float Crea(Transform parent, Glifo glifo, float x, float y)
        {
            switch (glifo.tipo)
            {
                case Glifo.Tipo.Tasto:
                {
                    RectTransform tasto = Tasto(parent, glifo.testo, glifo.evidenziato);
                    tasto.anchoredPosition = new Vector2(x, y);
                    return tasto.sizeDelta.x;
                }
                case Glifo.Tipo.Mouse:
                {
                    RectTransform tasto = Mouse(parent, glifo.icona);
                    tasto.anchoredPosition = new Vector2(x, y);
                    return tasto.sizeDelta.x;
                }
                case Glifo.Tipo.Testo:
                {
                    Text parola = UiFactory.CreateText("Parola", parent, glifo.testo, 15, UiTheme.TextMuted, TextAnchor.MiddleLeft, FontStyle.Normal, true);
                    parola.horizontalOverflow = HorizontalWrapMode.Overflow;
                    // Two extra units keep the last character from being clipped at the edge.
                    float largh = parola.preferredWidth + 2f;
                    UiFactory.Place(parola.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(largh, Altezza));
                    return largh;
                }
                default:
                {
                    Image icona = UiFactory.CreateImage("Icona", parent, UiIcons.Get(glifo.icona), UiTheme.Text, 1f, false);
                    UiFactory.AddShadow(icona, 1.5f);
                    UiFactory.Place(icona.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(Altezza, Altezza));
                    return Altezza;
                }
            }
        }

        /// <summary>
        /// Un tasto con il nome scritto dentro in grassetto scuro sul bianco (o giallo, con
        /// <paramref name="giallo"/>). Largo almeno quanto è alto, di più se il nome è lungo.
        /// </summary>
        public static RectTransform Tasto(Transform parent, string nome, bool giallo = false)
        {
            Image tasto = UiFactory.CreateImage("Tasto " + nome, parent, UiSprites.RoundedRect,
                giallo ? TastoGiallo : TastoChiaro, 3.5f, false);
            UiFactory.AddShadow(tasto, 1.5f);

            // Single-character names use a larger font than longer names.
            Text testo = UiFactory.CreateText("Nome", tasto.transform, nome, nome.Length > 1 ? 15 : 17, TestoTasto, TextAnchor.MiddleCenter, FontStyle.Bold, false);
            testo.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Stretch(testo.rectTransform);

            // At least square; a long name gets 8 units of padding on each side.
            float largh = Mathf.Max(Altezza, testo.preferredWidth + 16f);
            UiFactory.Place(tasto.rectTransform, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(largh, Altezza));
            return tasto.rectTransform;
        }

        /// <summary>
        /// Un contorno di mouse con il solo tasto (o la rotella) disegnato sopra in rosso.
        /// </summary>
        public static RectTransform Mouse(Transform parent, UiIcon tasto)
        {
            Image mouse = UiFactory.CreateImage("Mouse", parent, UiIcons.Get(UiIcon.MouseCorpo), UiTheme.Text, 1f, false);
            UiFactory.AddShadow(mouse, 1.5f);
            // The red button shape is stretched over the mouse body, so both share the same 30×30
            // box.
            UiFactory.Stretch(UiFactory.CreateImage("Tasto", mouse.transform, UiIcons.Get(tasto), Rosso, 1f, false).rectTransform);
            UiFactory.Place(mouse.rectTransform, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(Altezza, Altezza));
            return mouse.rectTransform;
        }
    }
}
