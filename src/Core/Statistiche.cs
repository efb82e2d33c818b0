/*
 * Sends anonymous gameplay events to a statistics server as small JSON POSTs. Avvia creates one
 * persistent object after the first scene loads. Start creates a per-run session id, sends "avvio"
 * with a long-lived player code, and starts a once-a-second Controlla loop. Controlla rebuilds a
 * state snapshot and sends it only when it differs from the last one, reports phase transitions
 * inside a match, and pings every PingApp seconds. Every event passes through Manda, which adds
 * the session and type and starts one Spedisci request.
 */
using System;
using System.Collections;
using System.Text;
using Mirror;
using PaintHide.Game;
using PaintHide.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace PaintHide.Core
{
    /// <summary>
    /// Manda al server delle statistiche gli eventi anonimi del gioco: l'avvio, lo stato
    /// di chi gioca quando cambia, l'inizio e la fine di una partita, un ping ogni
    /// <see cref="PingApp"/> secondi e l'uscita.
    ///
    /// Si crea da sola dopo il caricamento della prima scena, tranne nell'editor e in
    /// modalità batch.
    /// </summary>
    public class Statistiche : MonoBehaviour
    {
        private const string IndirizzoApp = "https://statistiche.example/api/e";
        private const float PingApp = 30f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Avvia()
        {
            if(Application.isEditor || Application.isBatchMode) return;
            GameObject contenitore = new GameObject("Statistiche");
            // Keeps the object across scene loads, so a single session and its timers cover the
            // whole run.
            DontDestroyOnLoad(contenitore);
            contenitore.AddComponent<Statistiche>();
        }

        private string sessioneApp;
        private string ultimoStato = "";
        private RoundPhase ultimaFase;
        private float prossimoPing;

        private void Start()
        {
            // Must be set before the first Manda, because Manda drops every event while
            // sessioneApp is null; "N" gives 32 hex digits with no hyphens.
            sessioneApp = Guid.NewGuid().ToString("N");
            Manda("avvio", "{\"v\":\"" + CodicePersona() + "\"}");
            prossimoPing = Time.realtimeSinceStartup + PingApp;
            // The first check runs one second after Start, then once a second.
            InvokeRepeating(nameof(Controlla), 1f, 1f);
        }

        /// <summary>
        /// Ogni secondo: se cambia dove si è o come si sta giocando lo dico subito.
        /// </summary>
        private void Controlla()
        {
            PaintHideNetworkManager rete = NetworkManager.singleton as PaintHideNetworkManager;
            GameRound turno = GameRound.Instance;
            PlayerNetwork tuo = PlayerNetwork.Local;

            string dove;
            // The order of the tests sets priority: a transfer overrides everything, and a missing
            // local player or round means the menu.
            if(rete != null && rete.InTrasferimento) dove = "viaggio";
            else if(tuo == null || turno == null) dove = "menu";
            else if(turno.IsHub) dove = "lobby";
            else if(turno.IsStanza) dove = "stanza";
            else dove = "solo";

            bool inPartita = dove == "stanza" || dove == "solo";
            RoundPhase fase = turno != null ? GameRound.CurrentPhase : RoundPhase.Lobby;
            // Outside a match the map is reported as -1.
            int mappa = inPartita && turno != null ? turno.CurrentMap : -1;
            string ruolo = tuo == null ? "nessuno"
                : tuo.Role == PlayerRole.Hunter ? "cacciatore" : tuo.Role == PlayerRole.Hider ? "nascosto" : "nessuno";
            // The lobby name goes into a JSON string without escaping, so Pulito strips it to
            // ASCII letters and digits, which removes quotes and backslashes.
            string lobby = dove == "lobby" && rete != null ? Pulito(rete.LobbyAttuale) : "";
            bool privata = inPartita && turno != null && turno.StanzaPrivata;

            StringBuilder dati = new StringBuilder("{");
            // The JSON is built by hand; dove and ruolo are always fixed literals, so they need no
            // escaping.
            dati.Append("\"d\":\"").Append(dove).Append("\",\"lb\":\"").Append(lobby).Append("\",\"m\":").Append(mappa);
            dati.Append(",\"f\":\"").Append(NomeFase(inPartita ? fase : RoundPhase.Lobby)).Append("\",\"ru\":\"").Append(ruolo);
            dati.Append("\",\"tr\":").Append(Vero(tuo != null && tuo.Found));
            dati.Append(",\"sp\":").Append(Vero(tuo != null && tuo.IsSpectating));
            dati.Append(",\"pv\":").Append(Vero(privata)).Append(",\"hd\":").Append(Vero(Piattaforma.WebHD)).Append('}');

            string stato = dati.ToString();
            // The whole string is compared, so a change to any field sends one event. The first
            // call always sends, because ultimoStato starts as "".
            if(stato != ultimoStato)
            {
                ultimoStato = stato;
                Manda("stato", stato);
            }

            // Fires only on a change of phase within a match. For example, Countdown to Hiding
            // with a role sends "partita" once; on the next second fase equals ultimaFase, so
            // nothing is sent.
            if(inPartita && fase != ultimaFase)
            {
                if(fase == RoundPhase.Hiding && ruolo != "nessuno")
                    Manda("partita", "{\"m\":" + mappa + ",\"ru\":\"" + ruolo + "\",\"pv\":" + Vero(privata) + "}");
                else if(fase == RoundPhase.Reveal)
                    Manda("fine", "{}");
            }
            // Resetting to Lobby outside a match means that entering a match already in Hiding or
            // Reveal still counts as a transition.
            ultimaFase = inPartita ? fase : RoundPhase.Lobby;

            if(sessioneApp != null && Time.realtimeSinceStartup >= prossimoPing)
            {
                // The next ping is timed from now, so a late check does not cause catch-up pings.
                prossimoPing = Time.realtimeSinceStartup + PingApp;
                Manda("ping", "{}");
            }
        }

        private void OnApplicationQuit()
        {
            if(sessioneApp != null) Manda("uscita", "{}");
        }

        /// <summary>
        /// Aggiunge sessione e tipo ai dati dell'evento e lo spedisce subito.
        /// </summary>
        private void Manda(string tipo, string dati)
        {
            if(sessioneApp == null) return;
            // For example, dati {"v":"x"} becomes {"s":"<id>","t":"avvio","v":"x"}: Substring(1)
            // drops the opening brace and keeps the closing one. With dati "{}" (length 2), the
            // object is simply closed.
            string messaggio = "{\"s\":\"" + sessioneApp + "\",\"t\":\"" + tipo + "\""
                + (dati.Length > 2 ? "," + dati.Substring(1) : "}");
            // Each event is its own request, with no queue or retry.
            StartCoroutine(Spedisci(messaggio));
        }

        private static IEnumerator Spedisci(string messaggio)
        {
            using(UnityWebRequest richiesta = new UnityWebRequest(IndirizzoApp, "POST"))
            {
                richiesta.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(messaggio));
                richiesta.downloadHandler = new DownloadHandlerBuffer();
                richiesta.SetRequestHeader("Content-Type", "text/plain");
                richiesta.SetRequestHeader("User-Agent", "PaintHideApp/" + Application.version + " (" + Piattaforma.NomePiattaforma + ")");
                // The timeout is in seconds.
                richiesta.timeout = 10;
                // Neither the status nor the body is read after sending.
                yield return richiesta.SendWebRequest();
            }
        }

        /// <summary>
        /// Un codice anonimo per chi gioca, salvato nel browser insieme al giorno in cui
        /// è nato; dopo 395 giorni se ne crea uno nuovo.
        /// </summary>
        private static string CodicePersona()
        {
            // Whole days since the Unix epoch, in UTC.
            long oggi = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400L;
            // The stored value has the form "<32-char id>.<day>".
            string[] parti = BrowserStorage.Get("PaintHide.Statistiche.Persona").Split('.');
            // Example: a code born on day 19000 is kept through day 19394 and replaced on day
            // 19395. A value of the wrong shape is replaced too.
            if(parti.Length == 2 && parti[0].Length == 32 && long.TryParse(parti[1], out long giorno) && oggi - giorno < 395L)
                return parti[0];
            string nuovo = Guid.NewGuid().ToString("N");
            BrowserStorage.Set("PaintHide.Statistiche.Persona", nuovo + "." + oggi);
            return nuovo;
        }

        private static string NomeFase(RoundPhase fase)
        {
            switch(fase)
            {
                case RoundPhase.Countdown: return "countdown";
                case RoundPhase.Hiding: return "hiding";
                case RoundPhase.Searching: return "searching";
                case RoundPhase.Reveal: return "reveal";
                // Any other phase, including Lobby, is reported as "lobby".
                default: return "lobby";
            }
        }

        private static string Vero(bool valore)
        {
            return valore ? "true" : "false";
        }

        /// <summary>Tiene solo lettere e cifre ASCII.</summary>
        private static string Pulito(string testo)
        {
            if(string.IsNullOrEmpty(testo)) return "";
            StringBuilder pulito = new StringBuilder();
            foreach(char c in testo)
                if(char.IsLetterOrDigit(c) && c < 128) pulito.Append(c);
            return pulito.ToString();
        }
    }
}
