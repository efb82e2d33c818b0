using UnityEngine;

namespace PaintHide.Bot
{
    /// <summary>
    /// Colore con i dettagli di <i>come</i> e' stato ricavato.
    /// </summary>
    public struct InfoColore
    {
        public Color Colore;

        /// <summary>Frazione della texture che e' metallo (0..1).</summary>
        public float Metallo;

        /// <summary>Quanto e' lucida la texture in media (0 opaca .. 1 specchio).</summary>
        public float Lucido;

        /// <summary>Quanto e' omogenea la texture (0 varia tantissimo .. 1 tutta uguale).</summary>
        public float Uniformita;

        /// <summary>
        /// False on the Grigio fallback, whose colour was not sampled from anything.
        /// </summary>
        public bool Trovato;

        public bool Trasparente;

        public float FrazioneTrasparente;

        public float Copertura;

        /// <summary>
        /// Neutral mid-grey with middling uniformity, for use when no colour could be read; every
        /// other field is zero or false.
        /// </summary>
        public static InfoColore Grigio => new InfoColore
        {
            Colore = new Color(0.6f, 0.6f, 0.6f),
            Uniformita = 0.5f,
        };
    }
}
