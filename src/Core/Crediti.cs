using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PaintHide.Core
{
    /// <summary>
    /// I crediti del gioco, letti dai file di testo nella cartella Resources `Crediti`:
    /// un file per sezione, un lavoro per riga.
    /// </summary>
    public static class Crediti
    {
        // Righe che chiedono di citare l'autore e righe che non lo chiedono.
        static readonly Regex ConObbligo = new Regex("cc[- ]?by|attribution", RegexOptions.IgnoreCase);
        /// <summary>
        /// DaCitare uses these only for lines that were not split: a CC-BY/attribution match always
        /// requires credit, and otherwise credit is required unless a no-obligation phrase appears.
        /// </summary>
        static readonly Regex SenzaObbligo = new Regex(@"cc0|pubblico dominio|public domain|open font license", RegexOptions.IgnoreCase);
        static readonly Regex Spazi = new Regex(@"\s+");

        // Gli indirizzi tra parentesi dietro il nome dell'autore.
        static readonly Regex IndirizzoTraParentesi = new Regex(@"\s*\(https?://[^)]*\)");

        // Indirizzi che possono stare in mezzo al testo, anche senza http.
        static readonly Regex Indirizzo = new Regex(@"https?://[^\s,;)]+|\b(?:[a-z0-9-]+\.)+[a-z]{2,}/[^\s,;)]+", RegexOptions.IgnoreCase);

        // Licenze con regole oltre la sola attribuzione (SA, NC, ND).
        static readonly Regex AltreRegole = new Regex(@"\b(sa|nc|nd)\b|sharealike|noncommercial|noderiv", RegexOptions.IgnoreCase);

        public sealed class Sezione
        {
            public string Nome;
            public readonly List<Voce> Voci = new List<Voce>();
        }

        public sealed class Voce
        {
            public string Riga;
            public string Cosa;
            public string Titolo;
            public string Autore;
            public string Sito;
            public string Link;   // null quando non c'è un indirizzo da cui prenderlo
            public string Licenza;
            public bool Modificato;

            // Vero se la riga è stata scomposta in titolo, autore e licenza.
            public bool Divisa { get { return Titolo != null; } }

            /// <summary>
            /// This relies on LicenzaBreve producing exactly "CC BY 3.0" or "CC BY 4.0" for plain
            /// attribution licences.
            /// </summary>
            public bool CcBy { get { return Licenza != null && Licenza.StartsWith("CC BY"); } }

            // Se va citato l'autore; le righe non scomposte si giudicano dal testo.
            public bool DaCitare
            {
                get { return Divisa ? Licenza != "CC0" : ConObbligo.IsMatch(Riga) || !SenzaObbligo.IsMatch(Riga); }
            }
        }

        /// <summary>Tutti i crediti del gioco, un file di testo per sezione.</summary>
        public static List<Sezione> DalGioco()
        {
            // Files are ordered by name with ordinal comparison, so a numeric prefix before '_'
            // sets the section order. For example, "02_Suoni" shows as section "Suoni".
            return Leggi(Resources.LoadAll<TextAsset>("Crediti")
                .OrderBy(f => f.name, StringComparer.Ordinal)
                .Select(f => (f.name, f.text)));
        }

        /// <summary>Ogni file è una sezione; dentro, un lavoro per riga.</summary>
        public static List<Sezione> Leggi(IEnumerable<(string nome, string testo)> file)
        {
            var sezioni = new List<Sezione>();
            // Identical lines across all files are kept once, in the first section that lists
            // them. A section left with no entries is dropped.
            var riviste = new HashSet<string>();
            foreach ((string nome, string testo) in file)
            {
                var sezione = new Sezione
                {
                    Nome = nome.Contains('_') ? nome.Substring(nome.IndexOf('_') + 1) : nome,
                };
                foreach (string r in testo.Split('\n'))
                {
                    string riga = r.Trim();
                    if (riga.Length == 0) continue;
                    // A "# " line renames the section from that point, overriding the file name.
                    if (riga.StartsWith("# ")) { sezione.Nome = riga.Substring(2).Trim(); continue; }
                    if (!riviste.Add(riga)) continue;
                    sezione.Voci.Add(LeggiRiga(riga));
                }
                if (sezione.Voci.Count > 0) sezioni.Add(sezione);
            }
            return sezioni;
        }

        /// <summary>
        /// The expected shape is `Cosa: "Titolo" di Autore (sito/percorso), Licenza[. Modificato]`.
        /// Any step that does not match returns the entry with only Riga and possibly Link set, so
        /// Divisa stays false.
        /// </summary>
        public static Voce LeggiRiga(string riga)
        {
            var voce = new Voce { Riga = riga };

            // Un indirizzo presente nella riga diventa il link della voce.
            Match indirizzo = Indirizzo.Match(riga);
            if (indirizzo.Success)
            {
                string trovato = indirizzo.Value.TrimEnd('.');
                voce.Link = trovato.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? trovato : "https://" + trovato;
            }

            int virgolette = riga.IndexOf('"');
            if (virgolette < 0) return voce;   // testo libero: niente da scomporre, non si tocca

            string prima = riga.Substring(0, virgolette).Trim();
            // Text before the first quote is only accepted as a label ending in ':'. Anything else
            // means free text.
            if (prima.Length > 0 && !prima.EndsWith(":")) return voce;

            // The last `" di ` is used, so a title may itself contain that sequence. The `di <=
            // virgolette` check rejects a match on the opening quote itself.
            int di = riga.LastIndexOf("\" di ", StringComparison.Ordinal);
            if (di <= virgolette) return voce;

            string resto = riga.Substring(di + 5);

            bool modificato = false;
            // The modification note is cut off before the licence is read, whether it comes after
            // ". " or ", ".
            int coda = resto.IndexOf(". Modificato", StringComparison.OrdinalIgnoreCase);
            if (coda < 0) coda = resto.IndexOf(", modificato", StringComparison.OrdinalIgnoreCase);
            if (coda >= 0) { modificato = true; resto = resto.Substring(0, coda); }

            resto = resto.Trim().TrimEnd('.');
            // The licence follows the last "), ", so brackets inside the author name do not split
            // it.
            int firma = resto.LastIndexOf("), ", StringComparison.Ordinal);
            if (firma < 0) return voce;
            string licenza = resto.Substring(firma + 3).Trim();
            string autore = resto.Substring(0, firma);

            int sito = autore.LastIndexOf(" (", StringComparison.Ordinal);
            if (sito < 0) return voce;
            string indirizzoSopra = autore.Substring(sito + 2).Trim();
            string chi = IndirizzoTraParentesi.Replace(autore.Substring(0, sito), "").Trim();
            if (chi.Length == 0) return voce;

            voce.Cosa = prima.TrimEnd(':').Trim();
            // "Oggetto" is treated as no label.
            if (voce.Cosa.Length == 0 || voce.Cosa == "Oggetto") voce.Cosa = null;
            voce.Titolo = Spazi.Replace(riga.Substring(virgolette + 1, di - virgolette - 1), " ").Trim();
            voce.Autore = chi;
            voce.Licenza = LicenzaBreve(licenza);
            voce.Modificato = modificato;
            // The bracketed address sets Link and the site shown, replacing any link found
            // earlier. A bare word with no '/' is treated as a site name with no link.
            if (indirizzoSopra.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                voce.Link = indirizzoSopra;
                voce.Sito = Sito(indirizzoSopra);
            }
            else if (indirizzoSopra.Contains('/'))
            {
                voce.Link = "https://" + indirizzoSopra;
                voce.Sito = indirizzoSopra.Substring(0, indirizzoSopra.IndexOf('/'));
            }
            else
            {
                voce.Link = null;
                voce.Sito = indirizzoSopra;
            }
            return voce;
        }

        /// <summary>La licenza secondo le sigle che la pagina usa; il resto passa tale e quale.</summary>
        static string LicenzaBreve(string licenza)
        {
            // Any CC0 mention wins. Licences with SA, NC or ND stay in full, and plain attribution
            // without "3.0" becomes "CC BY 4.0".
            string l = licenza.ToLowerInvariant();
            if (l.Contains("cc0")) return "CC0";
            // Con regole in più (SA, NC, ND) la licenza resta scritta per intero.
            if (AltreRegole.IsMatch(IndirizzoTraParentesi.Replace(licenza, ""))) return licenza;
            if (l.Contains("attribution") || l.Contains("cc by") || l.Contains("cc-by"))
                return l.Contains("3.0") ? "CC BY 3.0" : "CC BY 4.0";
            return licenza;   // public domain con le proprie diciture, OFL, ecc.
        }

        static string Sito(string indirizzo)
        {
            try
            {
                string host = new Uri(indirizzo).Host;
                return host.StartsWith("www.") ? host.Substring(4) : host;
            }
            catch (UriFormatException) { return indirizzo; }
        }
    }
}
