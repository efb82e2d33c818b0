/*
 * Serializable data shapes for a colour table stored as JSON. The table holds one text field and
 * three arrays of entries. Plain entries carry RGB, material values and a transparency flag, and
 * atlas entries add a side length, pixel text, offsets and scales.
 */
namespace PaintHide.Bot
{
    using System;
    using UnityEngine;
    using Paint;

    [Serializable]
    public class VoceColore
    {
        public string nome;
        public float r;
        public float g;
        public float b;
        public float metallo;
        public float lucido;
        public float uniformita;
        public bool trasparente;
    }

    [Serializable]
    public class VoceAtlante
    {
        public string nome;
        public int lato;
        public string pixel;
        public float spostamentoX;
        public float spostamentoY;
        public float scalaX = 1f;
        public float scalaY = 1f;
        public float r = 1f;
        public float g = 1f;
        public float b = 1f;
        public float metallo;
        public float lucido;
    }

    [Serializable]
    public class TabellaColori
    {
        /// <summary>
        /// Resource path without extension under a Resources folder; it names the same asset as
        /// FileNelProgetto, so the two must change together.
        /// </summary>
        public const string Risorsa = "Bot/ColoriSuperfici";
        public const string FileNelProgetto = "Assets/_Game/Resources/Bot/ColoriSuperfici.json";

        public string impronta = "";
        /// <summary>
        /// Arrays start empty rather than null, so a newly built table can be looped over at once.
        /// </summary>
        public VoceColore[] voci = Array.Empty<VoceColore>();
        public VoceColore[] oggetti = Array.Empty<VoceColore>();
        public VoceAtlante[] atlanti = Array.Empty<VoceAtlante>();
    }
}
