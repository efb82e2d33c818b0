using System.Globalization;
using UnityEngine;

namespace PaintHide.Core
{
    /// <summary>
    /// Il volume del gioco, diviso in quattro cursori (vernice, spari, fischio, generale)
    /// salvato nel browser. Il generale si applica all'audio di tutto il gioco.
    /// </summary>
    public static class Volumi
    {
        private const string ChiaveGenerale = "PaintHide.VolGenerale";
        private const string ChiaveVernice = "PaintHide.VolVernice";
        private const string ChiaveSpari = "PaintHide.VolSpari";
        private const string ChiaveFischio = "PaintHide.VolFischio";

        /// <summary>
        /// Null means the value has not been read from storage yet. Each one is loaded once, on
        /// first use.
        /// </summary>
        private static float? generale, vernice, spari, fischio;

        /// <summary>Il volume di tutto il gioco (0‑1), salvato nel browser.</summary>
        public static float Generale { get => Leggi(ref generale, ChiaveGenerale); set { Scrivi(ref generale, ChiaveGenerale, value); AudioListener.volume = generale.Value; } }

        /// <summary>Il volume del rumore della vernice.</summary>
        public static float Vernice { get => Leggi(ref vernice, ChiaveVernice); set => Scrivi(ref vernice, ChiaveVernice, value); }

        /// <summary>Il volume degli spari.</summary>
        public static float Spari { get => Leggi(ref spari, ChiaveSpari); set => Scrivi(ref spari, ChiaveSpari, value); }

        /// <summary>Il volume del fischio.</summary>
        public static float Fischio { get => Leggi(ref fischio, ChiaveFischio); set => Scrivi(ref fischio, ChiaveFischio, value); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Applica()
        {
            // The first read also loads the stored master volume, so the saved level applies from
            // the start.
            AudioListener.volume = Generale;
        }

        private static float Leggi(ref float? valore, string chiave)
        {
            // A missing or unreadable value gives full volume (1). Stored values are clamped into
            // 0‑1.
            if(valore == null) valore = float.TryParse(BrowserStorage.Get(chiave), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float v) ? Mathf.Clamp01(v) : 1f;
            return valore.Value;
        }

        private static void Scrivi(ref float? valore, string chiave, float nuovo)
        {
            valore = Mathf.Clamp01(nuovo);
            // Storage keeps two decimals, so 0.456 is saved as "0.46". Memory keeps 0.456 until
            // the next launch.
            BrowserStorage.Set(chiave, valore.Value.ToString("0.00", CultureInfo.InvariantCulture));
        }
    }
}
