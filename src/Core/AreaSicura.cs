using UnityEngine;

namespace PaintHide.Core
{
    /// <summary>
    /// Di quanto le tacche del bordo (notch, display island) mangiano la
    /// larghezza su ciascun lato. Le barre con il testo a sinistra devono
    /// stare oltre la tacca, altrimenti il testo si legge tagliato.
    /// Letto dalla safeArea e tenuto per mezzo secondo.
    /// </summary>
    public static class AreaSicura
    {
        const float Intervallo = 0.5f;
        const float Distacco = 8f;
        static float sinistra, destra;
        static float prossimaLettura = float.NegativeInfinity;

        public static float Sinistra { get { Aggiorna(); return sinistra; } }
        public static float Destra { get { Aggiorna(); return destra; } }

        /// <summary>
        /// Quanto spingere dentro una barra che ha il testo attaccato al bordo sinistro,
        /// misurato su `pienoSchermo`. `solito` vince se è più largo, così su un
        /// telefono qualunque resta com'è.
        /// </summary>
        public static float MargineSinistro(RectTransform pienoSchermo, float solito)
        {
            // For example, s = 0.055 on a 1000-unit-wide rect gives 55, so the margin becomes
            // max(solito, 63).
            float tacca = Sinistra * pienoSchermo.rect.width;
            return tacca > 0f ? Mathf.Max(solito, tacca + Distacco) : solito;
        }

        static void Aggiorna()
        {
            // Misurare a ogni fotogramma è sprecato ma ripeterlo ogni tanto copre
            // comunque ruotare, tastiera e cambi di fullscreen.
            float adesso = Time.realtimeSinceStartup;
            // prossimaLettura starts at negative infinity, so the first access always measures.
            if (adesso < prossimaLettura) return;
            prossimaLettura = adesso + Intervallo;

            // At least 1, so a zero-width screen cannot divide by zero.
            float larghezza = Mathf.Max(1, Screen.width);
            Rect zona = Screen.safeArea;
            // Both fractions are clamped to 0–0.5. For example, width 2400 and xMin 132 give s =
            // 0.055.
            float s = Mathf.Clamp(zona.xMin / larghezza, 0f, 0.5f);
            float d = Mathf.Clamp((Screen.width - zona.xMax) / larghezza, 0f, 0.5f);

            // Margini uguali sui due lati: la tacca sta su uno solo, quello
            // indicato dall'orientamento.
            if (s > 0f && Mathf.Abs(s - d) < 0.002f)
            {
                if (Screen.orientation == ScreenOrientation.LandscapeLeft) d = 0f;
                else if (Screen.orientation == ScreenOrientation.LandscapeRight) s = 0f;
            }

            sinistra = s;
            destra = d;
        }
    }
}
