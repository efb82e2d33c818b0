using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Mirror;
using Mirror.SimpleWeb;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Limiti per indirizzo di rete, tenuti nel server: valgono anche per chi cambia profilo.
    /// </summary>
    public static class LimitiServer
    {
        /// <summary>Con PAINTHIDE_PROVA_LIMITI=1 il loopback non è trattato come locale, così i limiti
        /// si possono provare dallo stesso PC.</summary>
        public static readonly bool ProvaLimiti =
            Environment.GetEnvironmentVariable("PAINTHIDE_PROVA_LIMITI") == "1";

        public const string Locale = "locale";

        private static readonly Dictionary<int, string> indirizzi = new Dictionary<int, string>();

        /// <summary>Chi è collegato, ridotto a un indirizzo di rete che non si cambia rifacendosi un
        /// profilo.</summary>
        public static string Indirizzo(NetworkConnectionToClient conn)
        {
            if (conn == null || conn is LocalConnectionToClient) return Locale;
            // The cache is keyed by connectionId and kept until Dimentica, so the proxy header is
            // read once per connection.
            if (indirizzi.TryGetValue(conn.connectionId, out var cached)) return cached;

            string valore = null;
            if (Transport.active is SimpleWebTransport swt && DaProxy(conn.address))
            {
                // Dietro un proxy l'indirizzo vero è l'ultimo di X-Forwarded-For che non sia di un altro
                // proxy della rete interna: quelli più a sinistra li può scrivere chiunque.
                var request = swt.ServerGetClientRequest(conn.connectionId);
                if (request != null && request.Headers.TryGetValue("X-Forwarded-For", out string aggiunto))
                {
                    string[] voci = aggiunto.Split(',');
                    // Walk from the right. Each proxy appends the address it received from, so the
                    // last entry that is not internal is the one our own proxies saw first. If
                    // every entry is internal, the leftmost non-empty one is what stays in valore.
                    for (int i = voci.Length - 1; i >= 0; i--)
                    {
                        string voce = voci[i].Trim();
                        if (voce.Length == 0) continue;
                        valore = voce;
                        // An internal entry is kept as the candidate, but the walk continues past
                        // it.
                        if (!DaProxy(voce)) break;
                    }
                }
            }
            string indirizzo = Normalizza(valore ?? conn.address);
            // Dimentica must run on disconnect; otherwise a reused connectionId would return the
            // previous client's address.
            indirizzi[conn.connectionId] = indirizzo;
            return indirizzo;
        }

        /// <summary>Se l'indirizzo è della macchina stessa o della rete interna, dove può stare un proxy.</summary>
        private static bool DaProxy(string testo)
        {
            if (string.IsNullOrEmpty(testo)) return false;
            if (!IPAddress.TryParse(testo, out IPAddress ip))
            {
                int porta = testo.LastIndexOf(':');
                // "address:port" is accepted only with a single colon, so a bare IPv6 address,
                // which has several colons, is never split at its last group.
                if (porta <= 0 || testo.IndexOf(':') != porta
                    || !IPAddress.TryParse(testo.Substring(0, porta), out ip))
                    return false;
            }
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip)) return true;
            byte[] b = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xfe) == 0xfc;
            // These are 10/8, 172.16/12, 192.168/16 and the link-local range 169.254/16.
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xf0) == 16)
                || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>Non conta più dal momento in cui lascia, e la chiave non resta a riempire memoria.</summary>
        public static void Dimentica(NetworkConnectionToClient conn)
        {
            if (conn != null) indirizzi.Remove(conn.connectionId);
        }

        /// <summary>Su IPv6 l'indirizzo è sprecato: ognuno spesso ne ha un prefisso intero, e ognuno se li
        /// rifà tutti. Sono ricondotti alla rete assegnata al provider.</summary>
        private static string Normalizza(string testo)
        {
            // Every empty address shares the single key "?".
            if (string.IsNullOrEmpty(testo)) return "?";

            if (!IPAddress.TryParse(testo, out IPAddress indirizzo))
            {
                // Dietro un proxy l'indirizzo arriva con la porta, «indirizzo:porta».
                int porta = testo.LastIndexOf(':');
                if (porta <= 0 || testo.IndexOf(':') != porta
                    || !IPAddress.TryParse(testo.Substring(0, porta), out indirizzo))
                    return testo.Length <= 64 ? testo : testo.Substring(0, 64);
            }

            if (indirizzo.IsIPv4MappedToIPv6) indirizzo = indirizzo.MapToIPv4();
            // Loopback becomes Locale, which every limit lets through, unless ProvaLimiti is set.
            if (IPAddress.IsLoopback(indirizzo)) return ProvaLimiti ? "127.0.0.1" : Locale;
            if (indirizzo.AddressFamily != AddressFamily.InterNetworkV6) return indirizzo.ToString();

            // Solo i primi 64 bit, il prefisso della rete, scritti senza separatori.
            byte[] grezzo = indirizzo.GetAddressBytes();
            var riga = new System.Text.StringBuilder("v6:");
            // Bytes 0-7 are the first 64 bits. For example, 2001:db8:1:2::5 becomes
            // "v6:20010db800010002", so every address in one /64 shares a key.
            for (int i = 0; i < 8; i++) riga.Append(grezzo[i].ToString("x2"));
            return riga.ToString();
        }

        /// <summary>La rete del provider intera, visto che ognuno si rifà l'indirizzo cambiando solo la
        /// sua metà. Null per ciò che non è un indirizzo IPv6 normalizzato.</summary>
        public static string Rete48(string indirizzo)
        {
            // "v6:" is followed by 16 hex digits, and characters 3-14 are the first 12 digits,
            // which is 48 bits. For example, "v6:20010db800010002" gives "v6/48:20010db80001".
            return !string.IsNullOrEmpty(indirizzo) && indirizzo.StartsWith("v6:", StringComparison.Ordinal) && indirizzo.Length >= 15
                ? "v6/48:" + indirizzo.Substring(3, 12) : null;
        }

        /// <summary>La rete dell'indirizzo in forma leggibile: /48 per IPv6, /24 per IPv4.</summary>
        public static string Accorcia(string indirizzo)
        {
            if (string.IsNullOrEmpty(indirizzo) || indirizzo == Locale) return indirizzo ?? "?";
            if (indirizzo.StartsWith("v6:") && indirizzo.Length >= 15)
            {
                string b = indirizzo.Substring(3, 12);
                // The same 12 digits are regrouped in fours: "v6:20010db800010002" becomes
                // "2001:0db8:0001::/48".
                return b.Substring(0, 4) + ":" + b.Substring(4, 4) + ":" + b.Substring(8, 4) + "::/48";
            }
            if (IPAddress.TryParse(indirizzo, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                return $"{b[0]}.{b[1]}.{b[2]}.0/24";
            }
            return "?";
        }

        // ---- quante volte ci riprova: finestra scorrevole ----

        private static readonly Dictionary<string, Queue<double>> conteggi =
            new Dictionary<string, Queue<double>>();

        private static double prossimaPulizia;

        /// <summary>
        /// Real time since startup, unaffected by Time.timeScale.
        /// </summary>
        private static double Adesso => Time.realtimeSinceStartupAsDouble;

        /// <summary>Conta il tentativo e dice se passa.</summary>
        public static bool Consenti(string cosa, string chi, int massimo, double secondi)
        {
            // Local connections are never counted or refused.
            if (chi == Locale) return true;
            // A refused attempt is not recorded, so retrying while blocked does not push the block
            // further out.
            if (Troppi(cosa, chi, massimo, secondi)) return false;
            Segna(cosa, chi);
            return true;
        }

        public static bool Troppi(string cosa, string chi, int massimo, double secondi)
        {
            if (chi == Locale) return false;
            Pulisci();
            // The key joins action and address, so each action is counted separately for the same
            // address.
            if (!conteggi.TryGetValue(cosa + "|" + chi, out Queue<double> q)) return false;

            // Timestamps older than now minus secondi fall out of the window. With massimo 5 and
            // secondi 60, a sixth attempt within one minute is refused.
            double soglia = Adesso - secondi;
            while (q.Count > 0 && q.Peek() < soglia) q.Dequeue();
            return q.Count >= massimo;
        }

        public static void Segna(string cosa, string chi)
        {
            if (chi == Locale) return;
            string chiave = cosa + "|" + chi;
            if (!conteggi.TryGetValue(chiave, out Queue<double> q)) conteggi[chiave] = q = new Queue<double>();
            q.Enqueue(Adesso);

            // Una sola chiave non tiene più di mille tentativi.
            while (q.Count > 1000) q.Dequeue();
        }

        /// <summary>Le voci spente e le tabelle deserte non si ritrovano: senza questo un server che gira
        /// da mesi si porta dietro ogni indirizzo mai visto, anche di chi non c'è più da un pezzo.</summary>
        private static void Pulisci()
        {
            double ora = Adesso;
            if (ora < prossimaPulizia) return;
            // The sweep runs at most once a minute. It drops stamps older than an hour, so a
            // window longer than 3600 s is effectively cut to one hour.
            prossimaPulizia = ora + 60;

            var vuote = new List<string>();
            foreach (var voce in conteggi)
            {
                while (voce.Value.Count > 0 && voce.Value.Peek() < ora - 3600) voce.Value.Dequeue();
                if (voce.Value.Count == 0) vuote.Add(voce.Key);
            }
            foreach (string chiave in vuote) conteggi.Remove(chiave);
        }

        /// <summary>Quante connessioni vengono da questo indirizzo, senza contare quella esclusa.</summary>
        public static int Connessioni(string indirizzo, NetworkConnectionToClient escluso = null)
        {
            int n = 0;
            foreach (var c in NetworkServer.connections.Values)
            {
                // Calling Indirizzo here also fills the cache for every connection it visits.
                if (c != null && c != escluso && Indirizzo(c) == indirizzo) n++;
            }
            return n;
        }
    }
}
