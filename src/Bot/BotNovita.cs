using System;

namespace PaintHide.Bot
{
    /// <summary>
    /// Gli interruttori delle novità del bot, letti a tempo di esecuzione.
    ///
    /// Di norma sono tutte accese; dalla riga di comando se ne può scegliere
    /// una combinazione diversa.
    /// </summary>
    public static class BotNovita
    {
        public static bool Posti = true;
        public static bool Nicchie = true;
        public static bool Misure = true;
        public static bool Corsa = true;
        public static bool Fitta = true;

        public static bool Vari = true;
        public static bool Fuga = true;

        /// <summary>Ampiezza del cono di vista, in gradi: di norma 24.</summary>
        public static int Ampiezza = AmpiezzaNormale;
        static BotNovita()
        {
            // La combinazione si legge dalla riga di comando (<c>-novitaBot</c>), cosi' una
            // build si prova senza ricompilare.
            try
            {
                var argomenti = Environment.GetCommandLineArgs();
                var posto = Array.IndexOf(argomenti, "-novitaBot");
                if (posto >= 0 && posto + 1 < argomenti.Length) Imposta(argomenti[posto + 1]);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sigle delle novita, una lettera per pezzo (<c>tutte</c> le accende):
        /// <c>p</c> Posti · <c>n</c> Nicchie · <c>m</c> Misure · <c>c</c> Corsa ·
        /// <c>f</c> Fuga · <c>e</c> Fitta · <c>v</c> Vari; le cifre danno l'ampiezza
        /// del cono di vista. <c>-novitaBot tutte</c>, <c>-novitaBot m</c>, <c>-novitaBot c</c>,
        /// <c>-novitaBot f60</c>.
        /// </summary>
        public static void Imposta(string sigla)
        {
            sigla = sigla ?? "";
            var cifre = "";
            // All digits are joined wherever they appear, so "f6e0" reads as 60.
            foreach (var lettera in sigla) { if (char.IsDigit(lettera)) cifre += lettera; }
            Ampiezza = int.TryParse(cifre, out var cono) && cono > 0 ? cono : AmpiezzaNormale;
            // Passing any code turns off every switch it does not name; only the exact word
            // "tutte" turns them all on.
            var tutte = sigla == "tutte";
            // Letter tests are plain substring checks, so "tutte" written in a longer code would
            // switch on c and e through its own letters.
            Posti = tutte || sigla.Contains("p");
            Nicchie = tutte || sigla.Contains("n");
            Misure = tutte || sigla.Contains("m");
            Corsa = tutte || sigla.Contains("c");
            Fitta = tutte || sigla.Contains("e");
            Vari = tutte || sigla.Contains("v");
            Fuga = tutte || sigla.Contains("f");
        }

        /// <summary>La sigla della combinazione accesa (vuota se nessuna).</summary>
        public static string Sigla => (Posti ? "p" : "") + (Nicchie ? "n" : "") + (Misure ? "m" : "")
            + (Corsa ? "c" : "") + (Fuga ? "f" : "") + (Fitta ? "e" : "") + (Vari ? "v" : "")
            + (Ampiezza != AmpiezzaNormale ? Ampiezza.ToString() : "");

        /// <summary>Ampiezza normale del cono di vista.</summary>
        public const int AmpiezzaNormale = 24;

        /// <summary>
        /// Scales old distances by 5/7 when the measurements switch is on.
        /// </summary>
        public static float Scala => Misure ? 0.7142857f : 1f;

        /// <summary>I metri di una distanza: quella di prima, scalata se le misure sono accese.</summary>
        public static float Metri(float diPrima) => diPrima * Scala;
    }
}
