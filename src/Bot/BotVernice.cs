/*
 * Computes the colour seen at a point after a history of paint strokes, working in linear colour
 * space. Lineare walks the strokes from newest to oldest, blends each one's coverage into the
 * share still uncovered, and fills what is left with the starting colour. Copertura gives one
 * stroke's coverage at the point, and Lineari repeats Lineare over a list of points.
 */
namespace PaintHide.Bot
{
    using System.Collections.Generic;
    using UnityEngine;
    using Paint;

    public static class BotVernice
    {
        /// <summary>
        /// Once this much is covered, older strokes are skipped; the small leftover still goes to
        /// the starting colour below.
        /// </summary>
        const float Coperto = 0.98f;

        public static Color Lineare(IReadOnlyList<PaintHide.Paint.PaintStroke> storia, Vector3 puntoBase, Color iniziale)
        {
            float r = 0f, g = 0f, b = 0f, c = 0f;

            for (int i = storia.Count - 1; i >= 0 && c < Coperto; i--)
            {
                PaintStroke pennellata = storia[i];
                float copertura = Copertura(pennellata, puntoBase);
                if (copertura <= 0f)
                {
                    continue;
                }

                Color colore = ((Color)pennellata.color).linear;
                // The weight is the still-uncovered share times this stroke's coverage, so c never
                // passes 1. Example: a newest red stroke at coverage 0.5 gets weight 0.5; an older
                // blue stroke at coverage 1 then gets 0.5, c reaches 1 and no background is added.
                float peso = (1f - c) * copertura;

                r += colore.r * peso;
                g += colore.g * peso;
                b += colore.b * peso;
                c += peso;
            }

            if (c < 1f)
            {
                Color sfondo = iniziale.linear;
                float peso = 1f - c;
                r += sfondo.r * peso;
                g += sfondo.g * peso;
                b += sfondo.b * peso;
            }

            return new Color(r, g, b, 1f);
        }

        static float Copertura(PaintStroke pennellata, Vector3 puntoBase)
        {
            float opacita = pennellata.color.a / 255f;
            // A radius this large marks a stroke that covers every point at its full alpha,
            // whatever the distance.
            if (pennellata.radius >= 100000f)
            {
                return opacita;
            }

            float raggio = pennellata.radius;
            float dallaMano = (pennellata.position - puntoBase).sqrMagnitude;
            if (raggio <= 0f || dallaMano >= raggio * raggio)
            {
                return 0f;
            }

            // Inside this core the stroke is fully opaque; hardness is capped at 0.99 so raggio -
            // alone stays above zero in the division below.
            float alone = raggio * Mathf.Min(Mathf.Clamp01(pennellata.hardness), 0.99f);
            float distanza = Mathf.Sqrt(dallaMano);
            if (distanza <= alone)
            {
                return opacita;
            }

            float andamento = (distanza - alone) / (raggio - alone);
            // Smoothstep falloff between the core and the edge. Example: radius 1, hardness 0.5
            // and distance 0.75 give andamento 0.5 and coverage 0.5 times opacity.
            return (1f - andamento * andamento * (3f - 2f * andamento)) * opacita;
        }

        public static void Lineari(
            IReadOnlyList<PaintHide.Paint.PaintStroke> storia,
            List<BotCorpo.Punto> punti,
            Color iniziale,
            List<Color> esito)
        {
            // Results line up with punti by index; the list is cleared first so earlier contents
            // do not remain.
            esito.Clear();
            for (int i = 0; i < punti.Count; i++)
            {
                esito.Add(Lineare(storia, punti[i].Base, iniziale));
            }
        }
    }
}
