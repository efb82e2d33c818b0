using System;
using System.Collections;
using System.Collections.Generic;
using PaintHide.Bot;
using PaintHide.Core;
using PaintHide.Game;
using Mirror;
using Mirror.SimpleWeb;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Gestore di rete del gioco. Usa WebSocket, quindi gira anche nel browser (dove Mirror usa il
    /// client SimpleWeb).
    /// </summary>
    public class PaintHideNetworkManager : NetworkManager
    {
        [Tooltip("Porta per le prove sullo stesso computer.")]
        [SerializeField] private ushort localPort = 7778;

        /// <summary>
        /// Null when the active NetworkManager singleton is of another type, so callers check it
        /// before use.
        /// </summary>
        public static PaintHideNetworkManager Instance { get => singleton as PaintHideNetworkManager; }

        public string LastError { get; private set; } = "";

        /// <summary>
        /// Perché la connessione si è appena chiusa (pulsante Esci della pagina di pausa):
        /// viene ignorata, e ci pensa chi ha chiesto l'uscita a cambiare schermata.
        /// </summary>
        private bool leaving;

        /// <summary>Oltre questo tempo chiudo la connessione anche senza la risposta del server.</summary>
        private const float LeaveTimeout = 2f;
        private float leaveDeadline = -1f;

        /// <summary>Attesa prima di ricollegarsi a un altro server.</summary>
        private const float PausaCambioServer = 0.5f;

        /// <summary>Oltre questo tempo senza risposta dal server nuovo si rinuncia al cambio.</summary>
        private const float AttesaMassimaCambio = 30f;

        /// <summary>Quante volte di fila si può essere smistati in un'altra lobby prima di fermarsi.</summary>
        private const int MaxSmistamenti = 2;

        /// <summary>Quanto si aspetta la scelta del giocatore a fine partita prima di tornare alla lobby.</summary>
        private const float AttesaMassimaScelta = 75f;

        /// <summary>Bot aggiunti quando si gioca da soli in locale.</summary>
        private const int BotDaSoli = 3;

        private bool online;
        private Uri destinazione;
        private bool destinazioneHub;
        /// <summary>
        /// True from the moment a server change starts a new client until the local player appears
        /// on it; Update gives up after AttesaMassimaCambio seconds.
        /// </summary>
        private bool ricollegando;
        private float ricollegandoDal;
        /// <summary>
        /// Guards against starting two Ricollega coroutines at once when both CambiaServer and
        /// OnClientDisconnect ask for a reconnection.
        /// </summary>
        private bool pausaInCorso;
        /// <summary>
        /// Counts redirects to other lobbies in a row; reset only when a player actually arrives on
        /// a server, so bouncing between full lobbies stops after MaxSmistamenti.
        /// </summary>
        private int smistamenti;
        private string lobbyDestinazione = "lobby";
        private string bigliettoStanza = "";
        /// <summary>
        /// Time the server asked to go back to the lobby while the end-of-match choices were shown;
        /// -1 means no pending request.
        /// </summary>
        private float tornaAllHubDal = -1f;

        /// <summary>Avvisi del server ancora da mostrare al giocatore.</summary>
        private static readonly Queue<string> avvisi = new Queue<string>();

        /// <summary>
        /// Indirizzo di default del gioco in rete: una build senza altre indicazioni punta qui,
        /// così chi è sul sito gioca online senza far nulla.
        /// </summary>
        public const string DefaultOnlineAddress = "gioco.example";

        /// <summary>Massimo di giocatori nella stessa piazza virtuale: collegarsi in massa non deve bastare a indebolirla.</summary>
        public const int MaxConnessioni = 100;

        /// <summary>Quanto può stare in silenzio un giocatore nella lobby prima che il server lo scolleghi (e liberi la piazza).</summary>
        private const int AttesaSilenzioHub = 90000;

        public static event Action ConnectionChanged;
        public static event Action<ListaStanze> ListaStanzeRicevuta;
        public static event Action<string> ErroreStanzaRicevuto;

        private SimpleWebTransport Web => (SimpleWebTransport)transport;

        /// <summary>La pagina di fine partita mostra le sue scelte al giocatore.</summary>
        public bool SceltaFinePartita { get; set; }

        /// <summary>La lobby in cui si trova il giocatore.</summary>
        public string LobbyAttuale { get; private set; } = "lobby";

        /// <summary>Avviso mostrato durante il cambio di server, vuoto se non se ne sta cambiando.</summary>
        public string Trasferimento { get; private set; } = "";

        /// <summary>
        /// The transfer notice doubles as the "changing server" flag, so it must be cleared on
        /// every path that ends a change.
        /// </summary>
        public bool InTrasferimento => Trasferimento.Length > 0;

        /// <summary>
        /// Indirizzo del server della lobby: il parametro -server sulla riga di comando (per provare a mano:
        /// -server localhost); altrimenti quello preso dal link della pagina (?server=indirizzo), solo in prova
        /// o in locale; se neanche c'è, quello pubblico qui sopra (DefaultOnlineAddress).
        /// </summary>
        public static string OnlineAddress
        {
            get
            {
                // The command-line value wins even if empty, since only null falls through to the
                // page link.
                string daRiga = Piattaforma.ArgomentoRiga("-server");
                if (daRiga != null)
                {
                    return daRiga;
                }
                return ServerDelLink() ?? DefaultOnlineAddress;
            }
        }

        /// <summary>
        /// Server indicato dal link della pagina (?server=indirizzo), se c'è: serve a far girare
        /// il gioco del sito su un server locale per le prove prima di pubblicare.
        /// </summary>
        private static string ServerDelLink()
        {
            // Solo nell'editor, in una build di prova o da una pagina in locale: altrimenti chiunque
            // potrebbe mandare il gioco su un suo server.
            string indirizzoPagina = Application.absoluteURL;
            // The query is only honoured in the editor, in debug builds or when the page itself is
            // served from a loopback host.
            if (!string.IsNullOrEmpty(indirizzoPagina) && Uri.TryCreate(indirizzoPagina, UriKind.Absolute, out Uri app)
                && (Application.isEditor || Debug.isDebugBuild || app.IsLoopback))
            {
                foreach (string parametro in app.Query.TrimStart('?').Split('&'))
                {
                    int pos = parametro.IndexOf('=');
                    // pos > 0 skips parameters with no name, such as "=x"; only the first "server"
                    // parameter is taken.
                    if (pos > 0 && parametro.Substring(0, pos) == "server")
                    {
                        // Valore senza spazi ai margini né vuoto: non deve andare a buon fine con "&server=" in coda all'indirizzo.
                        string valore = Uri.UnescapeDataString(parametro.Substring(pos + 1)).Trim();
                        return valore.Length > 0 ? valore : null;
                    }
                }
            }
            return null;
        }

        /// <summary>Host di cui fidarsi: quello predefinito o il computer stesso.</summary>
        public static bool IndirizzoFidato(string host)
        {
            return host == DefaultOnlineAddress || host == "localhost" || host == "127.0.0.1";
        }

        /// <summary>
        /// Il server avvisa il giocatore di un messaggio (un errore, qualcosa che non ha funzionato);
        /// se richiesto, lo scollega poco dopo.
        /// </summary>
        public static void ServerAvvisa(NetworkConnectionToClient conn, string testo, bool scollega)
        {
            if (conn == null) { return; }
            // Null text is sent as empty, and OnAvviso on the client drops empty text.
            conn.Send(new AvvisoServer { testo = testo ?? "", scollegato = scollega });
            if (scollega && Instance != null)
            {
                // The delay lets the notice leave before the socket is closed.
                Instance.StartCoroutine(ScollegaTra(conn, 1f));
            }
        }

        /// <summary>
        /// Il server rimanda alla lobby chi era in partita: avvisa e porta il gioco alla lobby,
        /// chiudendo da solo la connessione della partita, così la piazza non si riempie di chi non torna più.
        /// </summary>
        public static void ServerRimandaAllHub(NetworkConnectionToClient conn, string motivo)
        {
            if (conn == null) { return; }
            conn.Send(new AvvisoServer { testo = motivo ?? "" });
            // Sent after the notice so the client queues the reason before it starts switching
            // server.
            conn.Send(new TornaAllHub());
            // Se non esce da solo, chiudo io: la partita non aspetta chi è sparito.
            if (Instance != null)
            {
                Instance.StartCoroutine(ScollegaTra(conn, 10f));
            }
        }

        /// <summary>
        /// Chiude la connessione dopo un attimo, così il messaggio del server fa in tempo ad arrivare;
        /// se il giocatore se ne è già andato non fa niente.
        /// </summary>
        private static IEnumerator ScollegaTra(NetworkConnectionToClient conn, float secondi)
        {
            yield return new WaitForSecondsRealtime(secondi);
            // The connection may already have left during the wait; a stale reference is not
            // disconnected twice.
            if (NetworkServer.connections.ContainsKey(conn.connectionId))
            {
                conn.Disconnect();
            }
        }

        public override void Start()
        {
            if (authenticator == null)
            {
                // Added before base.Start so the NetworkManager starts with an authenticator in
                // place.
                authenticator = gameObject.AddComponent<ProfileAuthenticator>();
            }
            if (Stanze.Modo == ModoServer.Partita && GetComponent<InteresseNascondino>() == null)
            {
                gameObject.AddComponent<InteresseNascondino>();
            }
            // Overrides any value set in the inspector.
            maxConnections = MaxConnessioni;
            // Nella lobby un giocatore silenzioso (chi si è addormentato con la pagina del gioco aperta) viene
            // staccato (segna off-line e libera la piazza); in partita, dove si resta a lungo solo a disegnare, non serve.
            if (Stanze.Modo == ModoServer.Lobby)
            {
                Web.receiveTimeout = AttesaSilenzioHub;
            }
            // On a headless server the port comes from the PORT environment variable; a missing or
            // unparsable value falls back to localPort.
            string porta = Application.isBatchMode ? Environment.GetEnvironmentVariable("PORT") : null;
            Web.port = ushort.TryParse(porta, out ushort p) ? p : localPort;
            base.Start();
        }

        /// <summary>Sulla rete: piazza virtuale a tutti (WebSocket sicuro: quello del browser e degli smartphone).</summary>
        public void PlayOnline()
        {
            LastError = "";
            online = true;
            // A fresh online session starts with no redirects counted.
            smistamenti = 0;
            LobbyAttuale = "lobby";
            ImpostaOnline();
            // Must follow ImpostaOnline, since the transport settings are read when the client
            // starts.
            networkAddress = OnlineAddress;
            StartClient();
            ConnectionChanged?.Invoke();
        }

        private void ImpostaOnline()
        {
            Web.clientUseWss = true;
            Web.clientWebsocketSettings.ClientPortOption = WebsocketPortOption.SpecifyPort;
            // Online the client always goes to 443 over wss, whatever port the server listens on.
            Web.clientWebsocketSettings.CustomClientPort = 443;
        }

        public void PlayLocalHost()
        {
            LastError = "";
            Web.port = localPort;
            // Il server in locale non deve essere raggiungibile da fuori.
            if (!Debug.isDebugBuild)
            {
                // In release builds the host accepts no remote connections; debug builds stay
                // reachable for tests from other devices.
                NetworkServer.listen = false;
            }
            StartHost();
            // Tre bot (una squadra di tre) per provare il gioco senza avversari veri.
            if (NetworkServer.active)
            {
                // Only if StartHost succeeded; a failed start leaves the server inactive and adds
                // no bots.
                BotRegia.ServerImpostaNumero(BotDaSoli);
            }
            ConnectionChanged?.Invoke();
        }

        /// <summary>
        /// Per provare sullo stesso computer: client verso il server avviato a mano sulla porta locale.
        /// </summary>
        public void JoinLocal()
        {
            LastError = "";
            online = false;
            ImpostaLocale(localPort);
            networkAddress = "localhost";
            StartClient();
            ConnectionChanged?.Invoke();
        }

        private void ImpostaLocale(ushort porta)
        {
            Web.clientUseWss = false;
            Web.clientWebsocketSettings.ClientPortOption = WebsocketPortOption.DefaultSameAsServer;
            Web.port = porta;
        }

        /// <summary>Lascia la lobby o la stanza e torna al gioco da casa (senza dire al giocatore "server spento").</summary>
        public void Leave()
        {
            // Set first so OnClientDisconnect and OnClientError, which may run inside the stop
            // calls below, treat the close as requested.
            leaving = true;
            LastError = "";
            if (NetworkServer.active && NetworkClient.isConnected)
            {
                // Host case is tested first: a host is both server and connected client.
                StopHost();                  // il computer era l'host: si chiude la piazza
            }
            else if (NetworkClient.isConnected && PlayerNetwork.Local != null)
            {
                // Ci si congeda dal server e ci si stacca un attimo dopo, quando il messaggio
                // è partito (o allo scadere dell'attesa).
                PlayerNetwork.Local.RequestLeaveServer();
                // Update closes the client once this deadline passes, whether or not the server
                // has answered.
                leaveDeadline = Time.unscaledTime + LeaveTimeout;
            }
            else if (NetworkClient.active)
            {
                StopClient();
            }
            else if (NetworkServer.active)
            {
                StopServer();
            }
            // Niente da staccare (già chiuso): nessun annuncio che ne arriverà uno.
            if (!NetworkClient.active && !NetworkServer.active)
            {
                // Nothing is left to close, so no disconnect callback will clear the flag; leaving
                // it set would hide the next real failure.
                leaving = false;
            }
            ConnectionChanged?.Invoke();
        }

        /// <summary>La connessione della lobby o della stanza si sta chiudendo su richiesta del giocatore, non per un guasto.</summary>
        public bool IsLeaving => leaving;

        /// <summary>Chi sta giocando online davvero: connesso a un server, senza averlo lasciato.</summary>
        public bool InGiocoOnline => online && mode == NetworkManagerMode.ClientOnly && NetworkClient.isConnected && !leaving;

        /// <summary>
        /// Il giocatore è tornato nel gioco dopo una pausa: se in quel tempo la connessione si è chiusa,
        /// si rientra nella lobby online.
        /// </summary>
        public void Ricollegati()
        {
            // Does nothing while any connection is running or a server change is under way, so it
            // cannot break a transfer.
            if (NetworkClient.active || NetworkServer.active || InTrasferimento) { return; }
            Debug.Log("[PaintHide] Collegamento chiuso durante la pausa: mi ricollego alla lobby");
            PlayOnline();
        }

        /// <summary>Mostra all'utente un motivo del fallimento di un'azione (entrare in una stanza che non c'è più, ecc.).</summary>
        public void ReportError(string text)
        {
            LastError = text ?? "";
            ConnectionChanged?.Invoke();
        }

        public override void Update()
        {
            base.Update();
            FinisciCambioSeEntrato();
            // Sul server nuovo non è arrivato neanche il primo messaggio: rinuncio, così il cambio non resta appeso per sempre.
            if (ricollegando && PlayerNetwork.Local == null && NetworkClient.active
                && Time.unscaledTime > ricollegandoDal + AttesaMassimaCambio)
            {
                Debug.LogWarning("[PaintHide] Il server nuovo non risponde: rinuncio");
                // Pushes the start time out of reach so the give-up runs once; OnClientDisconnect
                // then treats it as a failed change.
                ricollegandoDal = float.MaxValue;
                StopClient();
            }
            // La pagina della partita passata ha le due scelte (nuova partita / lobby): oltre queste il server decide da solo.
            if (tornaAllHubDal >= 0f && (!SceltaFinePartita || Time.unscaledTime - tornaAllHubDal > AttesaMassimaScelta))
            {
                tornaAllHubDal = -1f;
                if (PlayerNetwork.Local != null) { TornaAllHub(); }
            }
            // leaveDeadline is -1 when no leave is pending.
            if (leaveDeadline < 0f || Time.unscaledTime < leaveDeadline) { return; }
            leaveDeadline = -1f;
            if (NetworkClient.active) { StopClient(); }
        }

        /// <summary>Chiude il cambio di server quando sul nuovo collegamento è arrivato il proprio giocatore.</summary>
        private void FinisciCambioSeEntrato()
        {
            if (!ricollegando || PlayerNetwork.Local == null) { return; }
            ricollegando = false;
            Trasferimento = "";   // arrivato: non resta appeso l'avviso del trasferimento
            smistamenti = 0;      // una visita a buon fine azzera il conto degli smistamenti di fila
            // Only lobby destinations update the current lobby; entering a room keeps the lobby
            // the player came from.
            if (destinazioneHub) { LobbyAttuale = lobbyDestinazione; }
            ConnectionChanged?.Invoke();
        }

        /// <summary>Sul server: piazza virtuale o gestore delle stanze, secondo il modo in cui è stato avviato (stessa build in tutti e due).</summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            LimiteTraffico.Installa();  // i messaggi sbagliati non devono far salire il traffico di tutta la piazza
            // The same build acts as lobby or room server depending on Stanze.Modo; the default
            // mode starts neither.
            if (Stanze.Modo == ModoServer.Lobby) { ServerHub.Avvia(gameObject, Web.port); }
            else if (Stanze.Modo == ModoServer.Partita) { ServerStanza.Avvia(gameObject, Web.port); }
            if (Stanze.Modo != default(ModoServer)) { gameObject.AddComponent<ControlloInattivi>(); }
            BotRegia.Avvia(gameObject);
            if (Stanze.Modo != default(ModoServer))
            {
                Debug.Log($"[PaintHide] Modo del server: {Stanze.Modo}");
            }
        }

        public override void OnStopServer()
        {
            // Removes the components OnStartServer added so a later start does not stack
            // duplicates.
            if (TryGetComponent<ServerHub>(out ServerHub hub)) { Destroy(hub); }
            if (TryGetComponent<ServerStanza>(out ServerStanza stanza)) { Destroy(stanza); }
            if (TryGetComponent<BotRegia>(out BotRegia regia)) { Destroy(regia); }
            if (TryGetComponent<ControlloInattivi>(out ControlloInattivi inattivi)) { Destroy(inattivi); }
            LimiteTraffico.Disinstalla();
            base.OnStopServer();
        }

        /// <summary>
        /// Client: si iscrive ai messaggi del server sulle stanze (lista, errori, salto in una stanza) e al congedo (torna al gioco da casa) e registra le sonde dei pittori per i bot.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            NetworkClient.RegisterHandler<ListaStanze>(lista => ListaStanzeRicevuta?.Invoke(lista));
            NetworkClient.RegisterHandler<ErroreStanza>(errore => ErroreStanzaRicevuto?.Invoke(errore.testo));
            NetworkClient.RegisterHandler<VaiInStanza>(OnVaiInStanza);
            NetworkClient.RegisterHandler<TornaAllHub>(_ => OnTornaAllHub());
            NetworkClient.RegisterHandler<AvvisoServer>(OnAvviso);
            NetworkClient.RegisterHandler<ChatNascosto>(chat => PlayerNetwork.RiceviChatNascosto(chat.nome, chat.testo));
            // The false flag lets a lobby redirect be handled without authentication.
            NetworkClient.RegisterHandler<VaiInLobby>(OnVaiInLobby, false);
            BotPittoreClient.Registra();
        }

        /// <summary>Avviso del server: se chiude la connessione diventa l'errore mostrato, altrimenti va in coda da mostrare.</summary>
        private void OnAvviso(AvvisoServer avviso)
        {
            if (string.IsNullOrEmpty(avviso.testo)) { return; }
            // A notice that closes the connection becomes LastError, so OnClientDisconnect does
            // not overwrite it with "Connessione chiusa".
            if (avviso.scollegato) { LastError = avviso.testo; ConnectionChanged?.Invoke(); return; }
            if (avvisi.Count < 8) { avvisi.Enqueue(avviso.testo); }
        }

        /// <summary>Il server rimanda alla lobby il giocatore: se sta guardando le scelte di fine partita si aspetta, altrimenti si va subito.</summary>
        private void OnTornaAllHub()
        {
            // Only a pure client looking at the end-of-match choices waits; the first request's
            // time is kept so repeats don't extend the wait.
            if (SceltaFinePartita && mode == NetworkManagerMode.ClientOnly && !InTrasferimento)
            {
                if (tornaAllHubDal < 0f) { tornaAllHubDal = Time.unscaledTime; }
                return;
            }
            TornaAllHub();
        }

        /// <summary>L'avviso più vecchio ancora da far vedere al giocatore, vuoto se non ci sono; lo toglie dalla lista.</summary>
        public static string ConsumaAvviso() => avvisi.Count > 0 ? avvisi.Dequeue() : "";

        /// <summary>Chiede al server la lista delle stanze.</summary>
        public void ChiediStanze()
        {
            if (NetworkClient.isConnected) { NetworkClient.Send(new RichiestaStanze()); }
        }

        /// <summary>L'utente ha scelto una mappa dalla lista: il server trova il posto (crea la stanza se serve).</summary>
        public void EntraInMappa(int mappa)
        {
            if (NetworkClient.isConnected) { NetworkClient.Send(new EntraMappa { mappa = (byte)mappa }); }
        }

        /// <summary>L'utente ha scelto "stanza privata": il server gliene affida una e la apre a chi ha il codice.</summary>
        public void CreaStanzaPrivata()
        {
            if (NetworkClient.isConnected) { NetworkClient.Send(new CreaStanzaPrivata()); }
        }

        /// <summary>L'utente ha inserito un codice: il server prova a farlo entrare nella stanza privata corrispondente (se c'è ancora).</summary>
        public void EntraConCodice(string codice)
        {
            if (NetworkClient.isConnected) { NetworkClient.Send(new EntraConCodice { codice = codice ?? "" }); }
        }

        private void OnVaiInStanza(VaiInStanza vai)
        {
            // Only names shaped like "stanza" plus up to two digits are accepted, because the name
            // becomes part of the URL path.
            if (string.IsNullOrEmpty(vai.nome) || !System.Text.RegularExpressions.Regex.IsMatch(vai.nome, "^stanza\\d{0,2}$")) { return; }
            // La stanza avviata con questa mappa sceglie quella richiesta.
            if (vai.mappa != 255) { CaricaMappe.MappaRichiesta = vai.mappa; }
            Debug.Log("[PaintHide] Vado nella stanza " + vai.nome);
            // Già in cambio di server: non disturbo.
            if (InTrasferimento) { return; }
            // Il biglietto da presentare alla stanza.
            bigliettoStanza = vai.biglietto ?? "";
            string testo = vai.mappa != 255 && GameRound.Instance != null && vai.mappa < GameRound.Instance.MapCount
                ? string.Format(Lingua.N("Entro nella stanza: {0}…"), GameRound.Instance.MapName(vai.mappa))
                : Lingua.N("Entro nella stanza…");
            CambiaServer(IndirizzoStanza(vai.nome, vai.porta), false, testo);
        }

        /// <summary>Il biglietto per la stanza in cui si sta entrando: lo dà una volta sola, poi se ne dimentica.</summary>
        public string PrendiBiglietto()
        {
            // Empty when heading to a lobby or outside a change; reading it clears it so it is
            // presented only once.
            if (destinazioneHub || !ricollegando) { return ""; }
            string b = bigliettoStanza;
            bigliettoStanza = "";
            return b;
        }

        /// <summary>Torna dalla stanza alla lobby principale.</summary>
        public void TornaAllHub()
        {
            FinisciCambioSeEntrato();
            // Finishing a completed change first stops a stale transfer flag from blocking the
            // return.
            if (InTrasferimento || mode != NetworkManagerMode.ClientOnly) { return; }   // già in cambio di server, o non collegati come client
            lobbyDestinazione = "lobby";
            CambiaServer(IndirizzoHub(), true, Lingua.N("Torno alla lobby…"));
        }

        private void OnVaiInLobby(VaiInLobby vai)
        {
            if (mode != NetworkManagerMode.ClientOnly) { return; }
            if (string.IsNullOrEmpty(vai.nome) || !System.Text.RegularExpressions.Regex.IsMatch(vai.nome, "^lobby\\d{0,2}$")) { return; }
            // Counted before the limit check: with MaxSmistamenti 2, the third redirect in a row
            // stops.
            smistamenti++;
            Trasferimento = "";      // non è più una scelta mia: nessun avviso di trasferimento da lasciare
            // The new redirect replaces any change in progress, so its notice and pending state
            // are dropped before starting again.
            ricollegando = false;
            if (smistamenti > MaxSmistamenti)
            {
                // Lobby tutte piene: meglio fermarsi che rimbalzare.
                Debug.LogWarning("[PaintHide] Lobby piene: smistato troppe volte di fila, mi fermo");
                Leave();
                LastError = Lingua.N("Tutte le lobby sono piene: riprova tra poco");
                ConnectionChanged?.Invoke();
                return;
            }
            Debug.Log("[PaintHide] Lobby piena: vado in " + vai.nome);
            lobbyDestinazione = vai.nome;
            CambiaServer(IndirizzoLobby(vai.nome, vai.porta), true, string.Format(Lingua.N("Lobby piena: vado nella {0}…"), Stanze.NomeVisibile(vai.nome)));
        }

        private System.Uri IndirizzoStanza(string nome, ushort porta)
        {
            // Offline, rooms and lobbies are told apart only by port on localhost.
            if (!online) { return new System.Uri($"ws://localhost:{porta}/"); }
            // La stanza non ha dominio proprio: entra per un percorso dello stesso indirizzo.
            return new System.Uri(Schema + "://" + OnlineAddress + "/" + System.Uri.EscapeDataString(nome));
        }

        private System.Uri IndirizzoHub()
        {
            if (!online) { return new System.Uri($"ws://localhost:{localPort}/"); }
            return new System.Uri(Schema + "://" + OnlineAddress + "/");
        }

        /// <summary>La lobby indicata: quella principale senza percorso; le altre sullo stesso dominio, con il loro nome come percorso.</summary>
        private System.Uri IndirizzoLobby(string nome, ushort porta)
        {
            if (!online) { return new System.Uri($"ws://localhost:{porta}/"); }
            return nome == "lobby" ? IndirizzoHub() : new System.Uri(Schema + "://" + OnlineAddress + "/" + System.Uri.EscapeDataString(nome));
        }

        /// <summary>
        /// Follows the current transport setting, so it reflects the last ImpostaOnline or
        /// ImpostaLocale call.
        /// </summary>
        private string Schema => Web.clientUseWss ? "wss" : "ws";

        /// <summary>
        /// Cambia server: chiude il collegamento attuale e si riconnette all'indirizzo indicato, mostrando
        /// un avviso fin dall'inizio.
        /// </summary>
        private void CambiaServer(System.Uri indirizzo, bool hub, string testo)
        {
            if (InTrasferimento) { return; }   // già in cambio di server: un secondo giro metterebbe il gioco in attesa della connessione sbagliata
            // Cancels a pending wait for the end-of-match choice so it does not fire again after
            // the change.
            tornaAllHubDal = -1f;   // la scelta è chiusa: non deve tornarci da sola a ripetizione
            destinazione = indirizzo;
            destinazioneHub = hub;
            Trasferimento = testo;
            ConnectionChanged?.Invoke();
            // Leave sets leaving, so the close it causes shows no error; destinazione, set above,
            // drives the reconnection in OnClientDisconnect.
            Leave();
            // Se il client è ancora attivo, il ricollegamento parte quando la connessione si chiude (OnClientDisconnect).
            if (!NetworkClient.active) { AvviaRicollegamento(); }
        }

        private void AvviaRicollegamento()
        {
            if (pausaInCorso) { return; }
            pausaInCorso = true;
            StartCoroutine(Ricollega());
        }

        /// <summary>
        /// Dopo una breve pausa si collega all'indirizzo di destinazione.
        /// </summary>
        private IEnumerator Ricollega()
        {
            yield return new WaitForSecondsRealtime(PausaCambioServer);
            pausaInCorso = false;
            // Read and cleared together so a later disconnect does not reconnect to the same
            // address again.
            Uri indirizzo = destinazione;
            destinazione = null;
            // Null when a change was cancelled during the pause.
            if (indirizzo == null) { yield break; }   // annullato: nessuna connessione da fare
            if (online) { ImpostaOnline(); }
            else { ImpostaLocale((ushort)indirizzo.Port); }
            LastError = "";
            ricollegando = true;
            ricollegandoDal = Time.unscaledTime;
            StartClient(indirizzo);
            ConnectionChanged?.Invoke();
        }

        /// <summary>Stanza non raggiungibile: si rientra nella lobby invece di lasciare il gioco senza collegamento.</summary>
        private void CambioFallito()
        {
            ricollegando = false;
            bigliettoStanza = "";
            // A failed room entry falls back to the lobby once; a failed lobby entry stops with an
            // error, so failures never loop.
            if (!destinazioneHub)
            {
                // Se il server ha detto il motivo, lo porto dietro alla lobby, così non sembra che non sia successo nulla.
                if (!string.IsNullOrEmpty(LastError) && avvisi.Count < 8) { avvisi.Enqueue(LastError); }
                Debug.LogWarning("[PaintHide] Stanza non raggiungibile: torno alla lobby");
                destinazione = IndirizzoHub();
                destinazioneHub = true;
                lobbyDestinazione = "lobby";
                Trasferimento = Lingua.N("Stanza non raggiungibile, torno alla lobby…");
                AvviaRicollegamento();
            }
            else
            {
                Trasferimento = "";
                if (string.IsNullOrEmpty(LastError)) { LastError = Lingua.N("Server non raggiungibile"); }
            }
        }

        /// <summary>
        /// Crea il giocatore al punto di partenza della lobby, gli collega il profilo e gli manda i disegni degli altri giocatori.
        /// </summary>
        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            GameRound round = GameRound.Instance;
            Vector3 spawn = round != null ? round.LobbySpawnPosition(null) : Vector3.zero;
            Quaternion rotazione = round != null ? round.LobbySpawnRotation : Quaternion.identity;
            GameObject player = Instantiate(playerPrefab, spawn, rotazione);
            player.name = $"{playerPrefab.name} [{conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
            PlayerNetwork value = player.GetComponent<PlayerNetwork>();
            if (round != null) { round.ServerPlayerJoined(value); }
            ProfileService.Attach(conn, value);
            Debug.Log($"[PaintHide] Entrato: conn {conn.connectionId} · giocatori: {PlayerNetwork.All.Count} · fase: {GameRound.CurrentPhase}");
            // Chi già c'era manda al nuovo arrivato quello che ha dipinto.
            foreach (PlayerNetwork gia in PlayerNetwork.All)
            {
                // Skips the newcomer, who has painted nothing yet.
                if (gia != value) { gia.PaintSync.SendHistoryTo(conn); }
            }
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            string nome = "?";
            if (conn.identity != null && conn.identity.TryGetComponent<PlayerNetwork>(out PlayerNetwork value))
            {
                nome = value.PlayerName;
                if (GameRound.Instance != null) { GameRound.Instance.ServerPlayerLeft(value); }
            }
            ProfileService.Detach(conn);
            // Per-connection limits are dropped so a reused connection id starts clean.
            LimiteTraffico.Dimentica(conn.connectionId);
            LimitiServer.Dimentica(conn);
            base.OnServerDisconnect(conn);
            Debug.Log($"[PaintHide] Uscito: {nome} (conn {conn.connectionId}) · giocatori: {PlayerNetwork.All.Count}");
        }

        public override void OnClientConnect()
        {
            base.OnClientConnect();
            ConnectionChanged?.Invoke();
        }

        public override void OnClientDisconnect()
        {
            base.OnClientDisconnect();
            // Chiusura non chiesta e non dovuta a un cambio di server: si mostra l'errore.
            bool cambioServer = destinazione != null;
            bool ricostruzione = ricollegando;
            // Order matters: the flags are read before leaving is reset and before the
            // reconnection clears destinazione.
            if (!leaving && !cambioServer && !ricostruzione && string.IsNullOrEmpty(LastError)) { LastError = Lingua.N("Connessione chiusa"); }
            leaving = false;
            leaveDeadline = -1f;
            if (cambioServer) { AvviaRicollegamento(); }
            else if (ricostruzione) { CambioFallito(); }
            ConnectionChanged?.Invoke();
        }

        public override void OnClientError(TransportError error, string reason)
        {
            // Se ce ne stiamo andando o stiamo cambiando stanza la caduta è voluta: nessun messaggio di errore.
            if (leaving || destinazione != null) { return; }
            // Failures before the connection is up, and refused, DNS and timeout errors, all show
            // one generic message; other errors show the transport's reason.
            LastError = !NetworkClient.isConnected || error == TransportError.Refused || error == TransportError.DnsResolve || error == TransportError.Timeout
                ? Lingua.N("Server non raggiungibile")
                : reason;
            ConnectionChanged?.Invoke();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            ConnectionChanged?.Invoke();
        }
    }
}
