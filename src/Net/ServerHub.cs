using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Regia della lobby: dà l'elenco delle stanze, manda i giocatori nelle partite pubbliche e private, scrive il file
    /// della lobby per le altre lobby e, quando è piena, smista chi arriva in una lobby con posto.
    /// </summary>
    public class ServerHub : MonoBehaviour
    {
        /// <summary>Ogni quanto si riscrive il file della lobby (chi lo legge lo scarta dopo Stanze.StatoScaduto).</summary>
        private const float IntervalloScrittura = 2f;

        /// <summary>Quanto resta collegato chi è stato smistato in un'altra lobby prima di essere staccato.</summary>
        private const float AttesaSmistato = 10f;

        private static ServerHub istanza;

        private readonly SceltaStanza scelta = new SceltaStanza();

        /// <summary>Le connessioni già guardate all'arrivo.</summary>
        private readonly HashSet<NetworkConnectionToClient> visti = new HashSet<NetworkConnectionToClient>();

        /// <summary>Chi è stato mandato in un'altra lobby: non conta fra i giocatori di questa.</summary>
        private readonly HashSet<NetworkConnectionToClient> smistati = new HashSet<NetworkConnectionToClient>();

        private float prossimaScrittura;
        private ushort porta;

        /// <summary>Accende la lobby di questo processo e registra i messaggi delle stanze.</summary>
        public static ServerHub Avvia(GameObject dove, ushort porta)
        {
            var hub = dove.AddComponent<ServerHub>();
            istanza = hub;
            hub.porta = porta;
            NetworkServer.RegisterHandler<RichiestaStanze>(hub.OnRichiestaStanze);
            NetworkServer.RegisterHandler<EntraMappa>(hub.OnEntraMappa);
            NetworkServer.RegisterHandler<CreaStanzaPrivata>(hub.OnCreaStanzaPrivata);
            NetworkServer.RegisterHandler<EntraConCodice>(hub.OnEntraConCodice);
            Debug.Log($"[Stanze] Lobby {Stanze.Nome} accesa (porta {porta}, {Stanze.PostiLobby} posti): file in {Stanze.Cartella}");
            return hub;
        }

        /// <summary>Le persone in questa lobby: le connessioni entrate, senza quelle smistate altrove.</summary>
        public static int GiocatoriQui()
        {
            return NetworkServer.connections.Values.Count(c => c != null && c.isAuthenticated && (istanza == null || !istanza.smistati.Contains(c)));
        }

        private void OnDestroy()
        {
            NetworkServer.UnregisterHandler<RichiestaStanze>();
            NetworkServer.UnregisterHandler<EntraMappa>();
            NetworkServer.UnregisterHandler<CreaStanzaPrivata>();
            NetworkServer.UnregisterHandler<EntraConCodice>();
            Stanze.Cancella(Stanze.FileLobby(Stanze.Nome));
            if (istanza == this) istanza = null;
        }

        /// <summary>Uscita pulita: senza cancellarlo il file resterebbe una lobby morta per le altre.</summary>
        private void OnApplicationQuit()
        {
            Stanze.Cancella(Stanze.FileLobby(Stanze.Nome));
        }

        private void Update()
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values.ToList()) Guarda(conn);
            // Si dimenticano le connessioni che non ci sono più.
            if (visti.Count > NetworkServer.connections.Count)
            {
                visti.RemoveWhere(c => !NetworkServer.connections.ContainsKey(c.connectionId));
                smistati.RemoveWhere(c => !visti.Contains(c));
            }

            if (Time.unscaledTime < prossimaScrittura) return;
            prossimaScrittura = Time.unscaledTime + IntervalloScrittura;
            Stanze.Scrivi(Stanze.FileLobby(Stanze.Nome), new InfoLobby
            {
                nome = Stanze.Nome,
                porta = porta,
                giocatori = GiocatoriQui(),
                posti = Stanze.PostiLobby,
                aggiornato = Stanze.Adesso,
            });
        }

        /// <summary>Chi arriva si guarda una volta: se la lobby è piena va in un'altra. Vero per chi è stato smistato.</summary>
        private bool Guarda(NetworkConnectionToClient conn)
        {
            // Chi arriva non conta ancora se non è entrato; se è già entrato si toglie dal conto.
            if (conn != null && !(conn is LocalConnectionToClient) && visti.Add(conn)
                && GiocatoriQui() - (conn.isAuthenticated ? 1 : 0) >= Stanze.PostiLobby) Smista(conn);
            return smistati.Contains(conn);
        }

        /// <summary>Chi va in un'altra lobby non riceve qui il codice del profilo: non gliene si apre uno (anche se si presenta prima che Update lo guardi).</summary>
        public static bool Smistato(NetworkConnectionToClient conn) => istanza != null && istanza.Guarda(conn);

        /// <summary>
        /// Lobby piena: chi arriva va nella prima lobby viva che ha posto (il client lo accetta anche prima di entrare).
        /// Se non ce n'è nessuna resta qui.
        /// </summary>
        private void Smista(NetworkConnectionToClient conn)
        {
            InfoLobby altra = Stanze.LeggiLobby().FirstOrDefault(l => l.nome != Stanze.Nome && l.giocatori < l.posti);
            if (altra == null) return;
            smistati.Add(conn);
            Debug.Log($"[Stanze] Lobby piena: conn {conn.connectionId} va in {altra.nome}");
            conn.Send(new VaiInLobby { nome = altra.nome, porta = (ushort)altra.porta });
            StartCoroutine(StaccaSmistato(conn));
        }

        private IEnumerator StaccaSmistato(NetworkConnectionToClient conn)
        {
            yield return new WaitForSecondsRealtime(AttesaSmistato);
            if (NetworkServer.connections.TryGetValue(conn.connectionId, out NetworkConnectionToClient ancora) && ancora == conn) conn.Disconnect();
        }

        private void OnRichiestaStanze(NetworkConnectionToClient conn, RichiestaStanze richiesta)
        {
            scelta.Rileggi();
            conn.Send(scelta.Lista());
        }

        private void OnEntraMappa(NetworkConnectionToClient conn, EntraMappa richiesta)
        {
            if (!scelta.PuoChiedere(conn)) return;
            scelta.Rileggi();
            scelta.EntraMappa(conn, richiesta.mappa);
        }

        private void OnCreaStanzaPrivata(NetworkConnectionToClient conn, CreaStanzaPrivata richiesta)
        {
            if (!scelta.PuoChiedere(conn)) return;
            scelta.Rileggi();
            scelta.CreaPrivata(conn);
        }

        private void OnEntraConCodice(NetworkConnectionToClient conn, EntraConCodice richiesta)
        {
            if (!scelta.PuoChiedere(conn)) return;
            scelta.Rileggi();
            scelta.EntraConCodice(conn, richiesta.codice);
        }
    }
}
