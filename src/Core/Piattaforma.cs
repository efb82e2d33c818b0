using System;
using UnityEngine;

namespace PaintHide.Core
{
    /// <summary>
    /// Dati della piattaforma: pagine da aprire, cartella delle mappe e
    /// opzioni della riga di comando.
    /// </summary>
    public static class Piattaforma
    {
        const string IndirizzoMappe = "https://scarica.gioco.example/mappe";

        /// <summary>
        /// Android opens the store page; every other platform opens the web download page.
        /// </summary>
        public static string PaginaScarica =>
        Application.platform == RuntimePlatform.Android ? LinkPlay : "https://gioco.example/scarica";

        public static string NomePiattaforma =>
        Application.platform == RuntimePlatform.Android ? "android" : "windows";

        /// <summary>Cartella delle mappe scaricabili; -mappe la cambia.</summary>
        public static string CartellaMappe
        { get { return (ArgomentoRiga("-mappe") ?? IndirizzoMappe + "/" + NomePiattaforma).TrimEnd('/'); } }

        /// <summary>Valore di un'opzione "-nome valore" dalla riga di comando.</summary>
        public static string ArgomentoRiga(string opzione)
        {
            var v = Argomenti;
            // The loop stops before the last element because a value must follow the option; a
            // blank value is treated as absent.
            for (int i = 0; i < v.Length - 1; i++)
                if (string.Equals(v[i], opzione, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(v[i + 1]))
                    return v[i + 1].Trim();
            return null;
        }

        /// <summary>True se l'opzione è sulla riga di comando.</summary>
        public static bool HaOpzione(string opzione)
        {
            return Array.Exists(Argomenti, a => string.Equals(a, opzione, StringComparison.OrdinalIgnoreCase));
        }

        static string[] argomenti;
        /// <summary>
        /// The arguments are read once and cached; if reading fails the result is an empty array,
        /// never null.
        /// </summary>
        public static string[] Argomenti => argomenti ?? (argomenti = LeggiArgomenti());

        /// <summary>Environment.GetCommandLineArgs può mancare su alcune piattaforme:
        /// in quel caso la lista resta vuota.</summary>
        static string[] LeggiArgomenti()
        {
            var riga = new System.Collections.Generic.List<string>();
            try { riga.AddRange(Environment.GetCommandLineArgs()); } catch (Exception) { }
            return riga.ToArray();
        }


        public static bool WebHD => false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void SchermoAcceso()
        {
            // Mobile devices keep the screen on during play, since touch input may pause between
            // taps.
            if (Telefono) Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        public const bool App = true;
        public const string LinkPlay = "https://play.google.com/store/apps/details?id=com.example.gioco";
        public const string PaginaTitoliDiCoda = "https://gioco.example/titoli-di-coda";

        public const bool AppPubblicata = true;

        /// <summary>Vero sui dispositivi mobili.</summary>
        public static bool Telefono => Application.isMobilePlatform;
    }
}
