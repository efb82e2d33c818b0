using System.Collections;
using Mirror;
using PaintHide.Core;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// L'accesso: il client si presenta col suo codice (ProfileHello), il server controlla versione, allontanati e,
    /// nelle stanze, il biglietto; poi apre il profilo e risponde ProfileWelcome, o rifiuta dicendo perché.
    /// </summary>
    public class ProfileAuthenticator : NetworkAuthenticator
    {
        /// <summary>Segna la connessione già rifiutata, che aspetta solo di essere chiusa.</summary>
        private static readonly object Rifiutata = new object();

        public override void OnStartServer()
        {
            ProfileService.Start();
            NetworkServer.RegisterHandler<ProfileHello>(OnHello, false);
        }

        public override void OnStopServer()
        {
            NetworkServer.UnregisterHandler<ProfileHello>();
            ProfileService.Stop();
        }

        public override void OnStartClient()
        {
            NetworkClient.RegisterHandler<ProfileWelcome>(OnWelcome, false);
            ProfileClient.Registra();
        }

        public override void OnStopClient()
        {
            NetworkClient.UnregisterHandler<ProfileWelcome>();
            ProfileClient.Scollegato();
        }

        public override void OnClientAuthenticate()
        {
            var manager = PaintHideNetworkManager.Instance;
            NetworkClient.Send(new ProfileHello
            {
                protocol = ProfileProtocol.Version,
                token = ProfileClient.RecoveryCodeText,
                recoveryCode = ProfileClient.PendingCode,
                name = PlayerNetwork.SavedName,
                biglietto = manager != null ? manager.PrendiBiglietto() : "",
            });
        }

        private void OnHello(NetworkConnectionToClient conn, ProfileHello hello)
        {
            // Una sola presentazione per connessione.
            if (conn.isAuthenticated || conn.authenticationData != null) return;
            if (hello.protocol != ProfileProtocol.Version)
            {
                Rifiuta(conn, Lingua.N("Il gioco è stato aggiornato: ricarica la pagina"), true);
                return;
            }
            string indirizzo = LimitiServer.Indirizzo(conn);
            if (Moderazione.Allontanato(indirizzo, hello))
            {
                Rifiuta(conn, Lingua.N("Sei stato allontanato dal gioco: riprova più tardi"), false);
                return;
            }
            // In una stanza si entra solo col biglietto della lobby, che dice anche quale profilo aspettarsi.
            string atteso = "", motivo = Lingua.N("Per entrare in una stanza passa dalla lobby");
            if (Stanze.Modo == ModoServer.Partita
                && (ServerStanza.Istanza == null || !ServerStanza.Istanza.Ammetti(conn, hello.biglietto, out atteso, out motivo)))
            {
                Rifiuta(conn, motivo, false);
                return;
            }
            // Smistato in un'altra lobby: il profilo lo apre quella.
            if (ServerHub.Smistato(conn)) return;
            ProfileSession session = ProfileService.Open(hello, indirizzo, atteso, out string token, out string notice);
            conn.authenticationData = session;
            conn.Send(new ProfileWelcome { ok = true, token = token ?? "", notice = notice ?? "" });
            ServerAccept(conn);
            // Quello che è capitato al profilo (recuperato, ospite, limiti) arriva come avviso, dopo l'accesso.
            if (!string.IsNullOrEmpty(notice)) PaintHideNetworkManager.ServerAvvisa(conn, notice, false);
        }

        private void Rifiuta(NetworkConnectionToClient conn, string motivo, bool daAggiornare)
        {
            conn.authenticationData = Rifiutata;
            conn.Send(new ProfileWelcome { ok = false, token = "", notice = motivo ?? "", daAggiornare = daAggiornare });
            StartCoroutine(ChiudiTra(conn, 1f));
        }

        /// <summary>Chiude dopo un attimo, così la risposta fa in tempo a partire.</summary>
        private IEnumerator ChiudiTra(NetworkConnectionToClient conn, float secondi)
        {
            yield return new WaitForSecondsRealtime(secondi);
            if (NetworkServer.connections.ContainsKey(conn.connectionId)) ServerReject(conn);
        }

        private void OnWelcome(ProfileWelcome welcome)
        {
            if (!welcome.ok)
            {
                // Il motivo resta come errore della connessione, ed è quello che il giocatore legge.
                if (PaintHideNetworkManager.Instance != null) PaintHideNetworkManager.Instance.ReportError(welcome.notice);
                ClientReject();
                return;
            }
            // Il profilo di una partita da soli (host su questo computer) non prende il posto di quello in rete.
            if (!NetworkServer.active) ProfileClient.Benvenuto(welcome.token);
            ClientAccept();
        }
    }

    /// <summary>
    /// ProfileHello scritto a mano: il numero di versione viene per primo e, se non è quello di questo server, il
    /// resto non si legge. Così a un client vecchio si può ancora rispondere di aggiornare.
    /// </summary>
    public static class ProfileHelloSerialization
    {
        public static void WriteProfileHello(this NetworkWriter writer, ProfileHello hello)
        {
            writer.WriteByte(hello.protocol);
            writer.WriteString(hello.token);
            writer.WriteString(hello.recoveryCode);
            writer.WriteString(hello.name);
            writer.WriteString(hello.biglietto);
        }

        public static ProfileHello ReadProfileHello(this NetworkReader reader)
        {
            var hello = new ProfileHello { protocol = reader.ReadByte() };
            if (hello.protocol != ProfileProtocol.Version) return hello;
            hello.token = reader.ReadString() ?? "";
            hello.recoveryCode = reader.ReadString() ?? "";
            hello.name = reader.ReadString() ?? "";
            hello.biglietto = reader.ReadString() ?? "";
            return hello;
        }
    }
}
