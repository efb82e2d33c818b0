using System;

namespace PaintHide.Net
{
    /// <summary>
    /// Il biglietto di una sessione di partita, firmato dal server: stanza,
    /// sessione, scadenza, un nonce e il profilo, separati da punti e seguiti
    /// dalla firma.
    /// </summary>
    public static class Biglietti
    {
        /// Per quanto vale un biglietto.
        public const long Durata = 60; // secondi
        const int LunghezzaFirma = 32;
        const int LunghezzaProfilo = 32;

        /// Crea un biglietto firmato.
        public static string Crea(string stanza, string sessione, string profilo)
        {
            // The profile is cut to its first 32 characters so the ticket keeps a bounded length;
            // a null or empty profile becomes an empty field.
            string ritagliato = string.IsNullOrEmpty(profilo)
                ? ""
                : profilo.Substring(0, Math.Min(LunghezzaProfilo, profilo.Length));

            // Fields are joined with dots, so a room, session or profile containing a dot yields
            // more than six parts and the ticket fails to read.
            string corpo = string.Join(".",
                stanza ?? "",
                sessione ?? "",
                (Stanze.Adesso + Durata),
                SegretoServer.CasoEsadecimale(8),
                ritagliato);

            return corpo + "." + Firma(corpo);
        }

        /// <c>true</c> se il biglietto è ben formato e ben firmato.
        public static bool Leggi(string biglietto, out Dati dati)
        {
            dati = default;
            if (string.IsNullOrEmpty(biglietto) || biglietto.Length > 300) return false;

            var parti = biglietto.Split('.');
            // Expiry is only parsed here, not compared with the current time; the caller must
            // check scadenza.
            if (parti.Length != 6 || !long.TryParse(parti[2], out long scadenza))
                return false;

            // The signature covers the first five fields rejoined exactly as written, so any
            // change to a field invalidates it.
            if (!SegretoServer.Uguali(Firma(string.Join(".", parti, 0, 5)), parti[5]))
                return false;

            dati = new Dati
            {
                stanza = parti[0],
                sessione = parti[1],
                scadenza = scadenza,
                nonce = parti[3],
                profilo = parti[4],
            };
            return true;
        }

        static string Firma(string corpo) => SegretoServer.Impronta("biglietto|" + corpo, LunghezzaFirma);

        public struct Dati
        {
            public string stanza;
            public string sessione;
            public long scadenza;

            public string nonce;
            public string profilo;
        }
    }
}
