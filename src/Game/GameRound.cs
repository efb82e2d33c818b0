using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using PaintHide.Core;
using PaintHide.Net;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// La partita: sala d'attesa, conto alla rovescia, nascondino, ricerca e soluzione.
    /// Il server decide tutto (ruoli, tempi, colpi, vincitore); i client leggono lo stato
    /// dalle SyncVar. Vive una volta sola nella scena base.
    /// </summary>
    public partial class GameRound : NetworkBehaviour
    {
        /// <summary>Spots: i Nascosti fermi sotto gli occhi dei Cercatori fanno punti (SpotTracker).</summary>
        public enum Mode : byte
        {
            Classica,
            Spots
        }

        private const float CountdownSeconds = 5f;
        /// <summary>Quanto si aspetta al massimo che la mappa si apra sul server.</summary>
        private const float MaxAttesaMappa = 120f;
        private const float RaggioSpawn = 1.5f;
        /// <summary>Un Nascosto sepolto nel muro da tanto fischia da solo, ogni FischioSepoltoOgni secondi.</summary>
        private const float SepoltoSecondi = 3f;
        private const double FischioSepoltoOgni = 4d;

        public static GameRound Instance { get; private set; }

        /// <summary>La fase di adesso; Lobby finché non c'è una partita.</summary>
        public static RoundPhase CurrentPhase => Instance != null ? Instance.phase : RoundPhase.Lobby;

        [Tooltip("Dove si entra nella sala d'attesa, e verso dove si guarda.")]
        [SerializeField] private Transform lobbySpawn;
        [Tooltip("La pedana dove i cacciatori aspettano mentre gli altri si nascondono.")]
        [SerializeField] private Transform hunterPad;
        [SerializeField] private Vector2 hunterPadSize = new Vector2(6f, 6f);
        [SerializeField] private Mode modo;

        [SyncVar] private RoundPhase phase;
        [SyncVar] private RoundSettings settings = RoundSettings.Default;
        [SyncVar] private RoundWinner winner;
        [SyncVar] private string message = "";
        /// <summary>Quando finisce la fase, in NetworkTime.</summary>
        [SyncVar] private double fineFase;
        /// <summary>Il prossimo fischio obbligato, in NetworkTime (0: nessuno).</summary>
        [SyncVar] private double prossimoFischio;
        [SyncVar] private int currentMap;
        [SyncVar] private ModoServer modoServer;
        [SyncVar] private bool stanzaPrivata;
        [SyncVar] private string codiceStanza = "";
        [SyncVar] private int botPresenti;

        private bool mappaFissa;
        private int ordineIngresso;
        private double inizioRicerca;
        private double attesaMappaDa;
        /// <summary>Quando è arrivata la prima persona della sessione (-1: nessuna).</summary>
        private double primoArrivo = -1d;
        private bool partitaGiocata;
        private readonly SpotTracker spots = new SpotTracker();

        public RoundPhase Phase => phase;
        public RoundSettings Settings => settings;
        public RoundWinner Winner => winner;
        public string Message => message;
        public Mode Modo => modo;
        public int CurrentMap => currentMap;
        public string CurrentMapName => MapName(currentMap);
        public bool IsHub => modoServer == ModoServer.Lobby;
        public bool IsStanza => modoServer == ModoServer.Partita;
        public bool StanzaPrivata => stanzaPrivata;
        public string CodiceStanza => codiceStanza;
        /// <summary>La stanza gioca sempre la mappa prenotata.</summary>
        public bool MappaFissa => mappaFissa;
        public int BotPresenti => botPresenti;

        /// <summary>[Server] La sessione non accoglie più nessuno: finita, o chiusa.</summary>
        public bool ServerSessioneChiusa { get; private set; }

        /// <summary>[Server] Quando è cominciata o finita l'ultima partita (Time.realtimeSinceStartupAsDouble).</summary>
        public double ServerUltimaPartita { get; private set; }

        public float SecondsLeft => phase == RoundPhase.Lobby ? 0f : Mathf.Max(0f, (float)(fineFase - NetworkTime.time));

        /// <summary>Secondi al prossimo fischio obbligato; negativo se non ce n'è uno in arrivo.</summary>
        public float SecondsToForcedWhistle => phase == RoundPhase.Searching && prossimoFischio > 0d
            ? Mathf.Max(0f, (float)(prossimoFischio - NetworkTime.time)) : -1f;

        // ---- Mappe ----

        public int MapCount => Mathf.Max(CaricaMappe.Totale, CaricaMappe.NomiDaTradurre.Length,
            MappaInfo.All.Count > 0 ? MappaInfo.All[MappaInfo.All.Count - 1].Index + 1 : 0);

        /// <summary>Il nome (italiano, da tradurre) della mappa con questo numero.</summary>
        public string MapName(int index)
        {
            string nome = CaricaMappe.Nome(index);
            if (!string.IsNullOrEmpty(nome)) return nome;
            MappaInfo info = MappaInfo.Trova(index);
            if (info != null) return info.DisplayName;
            return index >= 0 && index < CaricaMappe.NomiDaTradurre.Length ? CaricaMappe.NomiDaTradurre[index] : "Mappa";
        }

        /// <summary>Vero se il punto sta dentro il volume della mappa in gioco.</summary>
        public static bool DentroLaMappa(Vector3 punto)
        {
            MappaInfo mappa = Instance != null ? MappaInfo.Trova(Instance.currentMap) : null;
            return mappa != null && mappa.Limiti.Contains(punto);
        }

        // ---- Sala d'attesa e pedana ----

        public Vector3? PosizioneLobby => lobbySpawn != null ? lobbySpawn.position : (Vector3?)null;
        public Quaternion LobbySpawnRotation => lobbySpawn != null ? lobbySpawn.rotation : Quaternion.identity;
        public Vector3 HunterPadPosition => hunterPad != null ? hunterPad.position : Vector3.zero;
        public Vector2 HunterPadSize => hunterPadSize;

        /// <summary>Un posto attorno al punto d'ingresso: chi ha un numero d'ingresso ha il suo, gli altri uno a caso.</summary>
        public Vector3 LobbySpawnPosition(PlayerNetwork chi = null)
        {
            Vector3 centro = PosizioneLobby ?? Vector3.zero;
            return centro + Sparso(chi != null ? chi.ServerJoinOrder : UnityEngine.Random.Range(0, 360), RaggioSpawn);
        }

        /// <summary>L'n-esimo punto di una spirale larga al massimo raggio (l'angolo d'oro li tiene distanti).</summary>
        private static Vector3 Sparso(int n, float raggio)
        {
            float angolo = n * 137.5f * Mathf.Deg2Rad;
            float r = raggio * Mathf.Sqrt((n % 12 + 1) / 12f);
            return new Vector3(Mathf.Cos(angolo) * r, 0f, Mathf.Sin(angolo) * r);
        }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnStartServer()
        {
            modoServer = Stanze.Modo;
            // Un server nuovo (anche una seconda partita da soli) comincia senza la partita lasciata dal precedente.
            ServerAzzera();
            if (Stanze.Spots) modo = Mode.Spots;
        }

        /// <summary>Chi partecipa a una partita: tutti quelli che non stanno uscendo.</summary>
        private static IEnumerable<PlayerNetwork> Presenti => PlayerNetwork.All.Where(p => p != null && !p.ServerInUscita);

        // ---- Entrate e uscite ----

        [Server]
        public void ServerPlayerJoined(PlayerNetwork player)
        {
            if (player == null) return;
            player.ServerJoinOrder = ++ordineIngresso;
            if (!player.IsBot && primoArrivo < 0d) primoArrivo = Time.realtimeSinceStartupAsDouble;
            AssegnaHost();
        }

        /// <summary>Chi esce a metà partita lascia il suo ruolo: la partita continua se può.</summary>
        [Server]
        public void ServerPlayerLeft(PlayerNetwork player)
        {
            if (player == null) return;
            player.ServerInUscita = true;
            if (player.IsHost) player.ServerSetHost(false);
            AssegnaHost();
            if (player.Role != PlayerRole.None) Controlla();
        }

        /// <summary>
        /// Nelle stanze Community non comanda nessuno; altrove comanda chi c'è da più tempo (sull'host,
        /// il giocatore del computer che ospita).
        /// </summary>
        private void AssegnaHost()
        {
            bool senzaHost = IsHub || (IsStanza && !stanzaPrivata);
            List<PlayerNetwork> persone = Presenti.Where(p => !p.IsBot).ToList();
            PlayerNetwork host = senzaHost ? null
                : persone.FirstOrDefault(p => p.IsHost)
                  ?? persone.FirstOrDefault(p => p.connectionToClient is LocalConnectionToClient)
                  ?? persone.OrderBy(p => p.ServerJoinOrder).FirstOrDefault();
            foreach (PlayerNetwork p in PlayerNetwork.All)
                if (p != null && p.IsHost != (p == host)) p.ServerSetHost(p == host);
        }

        [Server]
        public void ServerMostraBot(int voluti, int community, int presenti, bool lobbyAccesi)
        {
            botPresenti = presenti;
        }

        // ---- Sessioni delle stanze (ServerStanza) ----

        /// <summary>Una nuova sessione prenotata: stanza privata o mappa fissa, regole da capo.</summary>
        [Server]
        public void ServerPrepara(Prenotazione prenotazione)
        {
            ServerAzzera();
            stanzaPrivata = prenotazione.privata;
            codiceStanza = prenotazione.codice ?? "";
            mappaFissa = !prenotazione.privata && prenotazione.mappa >= 0;
            if (prenotazione.mappa >= 0) currentMap = prenotazione.mappa;
            RoundSettings regole = RoundSettings.Default;
            regole.map = prenotazione.mappa >= 0 ? (byte)prenotazione.mappa : RoundSettings.RandomMap;
            settings = regole;
            if (PlayerNetwork.All.Any(p => p != null && !p.IsBot)) primoArrivo = Time.realtimeSinceStartupAsDouble;
            AssegnaHost();
        }

        /// <summary>La stanza torna libera: niente partita, niente sessione.</summary>
        [Server]
        public void ServerAzzera()
        {
            if (phase != RoundPhase.Lobby) TornaInLobby(false);
            stanzaPrivata = false;
            codiceStanza = "";
            mappaFissa = false;
            ServerSessioneChiusa = false;
            partitaGiocata = false;
            primoArrivo = -1d;
            settings = RoundSettings.Default;
            winner = RoundWinner.None;
            message = "";
            RegoleCloni.ServerAzzera();
            PlayerPaintSync.ServerMandaRegola();
        }

        /// <summary>Chiude la sessione e rimanda tutti all'hub col motivo.</summary>
        [Server]
        public void ServerChiudiStanza(string motivo)
        {
            if (phase != RoundPhase.Lobby) TornaInLobby(false);
            ServerSessioneChiusa = true;
            RimandaTuttiAllHub(motivo);
        }

        /// <summary>A fine partita non si chiude: chi guarda le scelte di fine partita ci resta e il client torna da sé.</summary>
        private static void RimandaTuttiAllHub(string motivo, bool chiudi = true)
        {
            foreach (PlayerNetwork p in PlayerNetwork.All.ToList())
                if (p != null && !p.IsBot && p.connectionToClient != null)
                {
                    if (chiudi) PaintHideNetworkManager.ServerRimandaAllHub(p.connectionToClient, motivo);
                    else { PaintHideNetworkManager.ServerAvvisa(p.connectionToClient, motivo, false); p.connectionToClient.Send(new TornaAllHub()); }
                }
        }

        // ---- Le fasi ----

        /// <summary>Il capo stanza (o la stanza da sola) fa partire il conto alla rovescia.</summary>
        [Server]
        public void ServerStartCountdown(RoundSettings richieste, NetworkConnectionToClient chiede = null)
        {
            if (phase != RoundPhase.Lobby || IsHub || ServerSessioneChiusa) return;
            int mappe = MapCount;
            richieste = richieste.Clamped(mappe);
            if (mappaFissa) richieste.map = (byte)currentMap;
            if (Presenti.Count() < 2)
            {
                message = Lingua.N("Servono almeno due giocatori");
                PaintHideNetworkManager.ServerAvvisa(chiede, message, false);
                return;
            }
            settings = richieste;
            currentMap = richieste.map == RoundSettings.RandomMap ? MappaACaso(mappe) : richieste.map;
            if (IsStanza) CaricaMappe.ServerCaricaSolo(currentMap);
            winner = RoundWinner.None;
            message = string.Format(Lingua.N("Si gioca: {0}"), MapName(currentMap));
            partitaGiocata = true;
            ServerUltimaPartita = Time.realtimeSinceStartupAsDouble;
            attesaMappaDa = NetworkTime.time;
            Fase(RoundPhase.Countdown, CountdownSeconds);
            Debug.Log($"[Partita] Conto alla rovescia: mappa {currentMap} ({MapName(currentMap)}), giocatori {Presenti.Count()}");
        }

        /// <summary>Una mappa a caso fra quelle che si possono aprire, se no fra tutte.</summary>
        private static int MappaACaso(int mappe)
        {
            List<int> buone = Enumerable.Range(0, mappe).Where(m => MappaInfo.Trova(m) != null || CaricaMappe.Disponibile(m)).ToList();
            return buone.Count > 0 ? buone[UnityEngine.Random.Range(0, buone.Count)] : UnityEngine.Random.Range(0, Mathf.Max(1, mappe));
        }

        private void Fase(RoundPhase nuova, float secondi)
        {
            phase = nuova;
            fineFase = NetworkTime.time + secondi;
            InteresseNascondino.Ricalcola();
        }

        private bool MappaPronta => MappaInfo.Trova(currentMap) != null && !CaricaMappe.InCorso;

        private void Update()
        {
            if (!isServer) return;
            double adesso = NetworkTime.time;
            switch (phase)
            {
                case RoundPhase.Lobby:
                    AvvioDaSola();
                    break;
                case RoundPhase.Countdown:
                    if (adesso >= fineFase && MappaPronta) IniziaNascondino();
                    else if (adesso - attesaMappaDa > MaxAttesaMappa) Annulla(Lingua.N("La mappa non si è aperta: partita annullata"));
                    break;
                case RoundPhase.Hiding:
                    if (adesso >= fineFase) IniziaRicerca();
                    break;
                case RoundPhase.Searching:
                    AggiornaProiettili(Time.deltaTime);
                    if (phase != RoundPhase.Searching) break;
                    Fischi(adesso);
                    if (modo == Mode.Spots) spots.Tick();
                    if (adesso >= fineFase) FineRicerca(RoundWinner.Hiders, Lingua.N("Tempo scaduto: i nascosti ce l'hanno fatta!"));
                    break;
                case RoundPhase.Reveal:
                    if (adesso >= fineFase) TornaInLobby(true);
                    break;
            }
        }

        /// <summary>
        /// Nelle stanze la prima partita della sessione parte da sola, Stanze.AttesaPrimoGiocatore
        /// secondi dopo che è arrivata la prima persona (coi bot, se mancano altri); fuori
        /// dalle stanze (il gioco da soli, il server unico) parte così ogni partita, contando
        /// dal ritorno nella sala d'attesa.
        /// </summary>
        private void AvvioDaSola()
        {
            if (IsHub || (IsStanza && partitaGiocata) || ServerSessioneChiusa || primoArrivo < 0d) return;
            if (!PlayerNetwork.All.Any(p => p != null && !p.IsBot)) return;
            if (Time.realtimeSinceStartupAsDouble - primoArrivo < Stanze.AttesaPrimoGiocatore) return;
            ServerStartCountdown(settings);
            // Con un giocatore solo si riprova fra un po', non a ogni frame.
            if (phase == RoundPhase.Lobby) primoArrivo = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>Ruoli, munizioni e posti: i nascosti vanno sulla mappa, i cacciatori sulla pedana.</summary>
        private void IniziaNascondino()
        {
            List<PlayerNetwork> giocatori = Presenti.ToList();
            if (giocatori.Count < 2)
            {
                Annulla(Lingua.N("Servono almeno due giocatori"));
                return;
            }
            MappaInfo mappa = MappaInfo.Trova(currentMap);
            int cacciatori = settings.hunters == RoundSettings.AutoHunters
                ? RoundSettings.CacciatoriAuto(giocatori.Count, mappa != null && mappa.Grande)
                : settings.hunters;
            cacciatori = Mathf.Clamp(cacciatori, 1, giocatori.Count - 1);
            List<PlayerNetwork> mescolati = giocatori.OrderBy(_ => UnityEngine.Random.value).ToList();

            int nascosti = 0, inPedana = 0;
            for (int i = 0; i < mescolati.Count; i++)
            {
                PlayerNetwork p = mescolati[i];
                bool cacciatore = i < cacciatori;
                p.ServerSetPractice(-1);
                p.ServerSetRole(cacciatore ? PlayerRole.Hunter : PlayerRole.Hider, cacciatore ? settings.ammo : 0);
                if (cacciatore) p.ServerTeleport(PostoPedana(inPedana++), LobbySpawnRotation);
                else p.ServerTeleport(mappa.transform.position + Sparso(nascosti++, RaggioSpawn), mappa.transform.rotation);
            }
            winner = RoundWinner.None;
            message = "";
            ServerUltimaPartita = Time.realtimeSinceStartupAsDouble;
            Fase(RoundPhase.Hiding, settings.hideSeconds);
            RpcRoundNuovo();
            Debug.Log($"[Partita] Nascondino su {MapName(currentMap)}: {cacciatori} cacciatori, {nascosti} nascosti");
        }

        /// <summary>Round nuovo, su ogni client: il mondo e i corpi ripartono senza la vernice dei colpi.</summary>
        [ClientRpc]
        private void RpcRoundNuovo()
        {
            ShotEffects.PulisciVernice();
            foreach (PlayerNetwork p in PlayerNetwork.All)
                if (p != null && p.PaintSync != null) p.PaintSync.ClearShotPaint();
        }

        private Vector3 PostoPedana(int n)
        {
            if (hunterPad == null) return LobbySpawnPosition();
            return HunterPadPosition + Sparso(n, Mathf.Min(hunterPadSize.x, hunterPadSize.y) * 0.35f);
        }

        private void IniziaRicerca()
        {
            MappaInfo mappa = MappaInfo.Trova(currentMap);
            int n = 0;
            foreach (PlayerNetwork p in Presenti.Where(p => p.IsHunter).ToList())
                if (mappa != null) p.ServerTeleport(mappa.transform.position + Sparso(n++, RaggioSpawn), mappa.transform.rotation);
            inizioRicerca = NetworkTime.time;
            prossimoFischio = settings.whistleSeconds > 0 ? inizioRicerca + settings.whistleSeconds : 0d;
            Fase(RoundPhase.Searching, settings.searchSeconds);
            if (modo == Mode.Spots) spots.Begin();
            Controlla();
        }

        /// <summary>I fischi obbligati per tutti i nascosti, e quelli di chi è sepolto nel muro.</summary>
        private void Fischi(double adesso)
        {
            bool obbligato = prossimoFischio > 0d && adesso >= prossimoFischio;
            if (obbligato) prossimoFischio += settings.whistleSeconds;
            foreach (PlayerNetwork p in Presenti.Where(p => p.IsHider && !p.Found).ToList())
            {
                if (obbligato) p.ServerWhistle();
                bool sepolto = p.Movement != null && p.Movement.BuriedTooMuch;
                p.ServerBuriedSeconds = sepolto ? p.ServerBuriedSeconds + Time.deltaTime : 0f;
                bool fischia = p.ServerBuriedSeconds >= SepoltoSecondi;
                if (p.BuriedWhistling != fischia) p.ServerSetBuriedWhistling(fischia);
                if (fischia && adesso >= p.ServerNextBuriedWhistle)
                {
                    p.ServerNextBuriedWhistle = adesso + FischioSepoltoOgni;
                    if (!obbligato) p.ServerWhistle();
                }
            }
        }

        /// <summary>
        /// Dopo ogni cambio (un ritrovamento, un'uscita): finisce la partita se mancano cacciatori,
        /// nascosti da trovare o munizioni.
        /// </summary>
        private void Controlla()
        {
            if (phase != RoundPhase.Hiding && phase != RoundPhase.Searching) return;
            List<PlayerNetwork> cacciatori = Presenti.Where(p => p.IsHunter).ToList();
            List<PlayerNetwork> nascosti = Presenti.Where(p => p.IsHider).ToList();
            bool trovati = PlayerNetwork.All.Any(p => p != null && p.IsHider && p.Found);
            if (phase == RoundPhase.Hiding)
            {
                if (cacciatori.Count == 0 || nascosti.Count == 0) Annulla(Lingua.N("Partita annullata: sono usciti tutti da una squadra"));
                return;
            }
            if (cacciatori.Count == 0)
                FineRicerca(RoundWinner.Hiders, Lingua.N("I cacciatori sono usciti: vincono i nascosti!"));
            else if (nascosti.All(p => p.Found))
            {
                if (trovati) FineRicerca(RoundWinner.Hunters, Lingua.N("Trovati tutti i nascosti!"));
                else Annulla(Lingua.N("Partita annullata: sono usciti tutti i nascosti"));
            }
            else if (settings.ammo > 0 && cacciatori.All(p => p.Ammo <= 0) && proiettili.Count == 0)
                FineRicerca(RoundWinner.Hiders, Lingua.N("Munizioni finite: vincono i nascosti!"));
        }

        private void FineRicerca(RoundWinner vincitore, string testo)
        {
            bool trovati = PlayerNetwork.All.Any(p => p != null && p.IsHider && p.Found);
            float durata = (float)(NetworkTime.time - inizioRicerca);
            proiettili.Clear();
            prossimoFischio = 0d;
            winner = vincitore;
            message = testo;
            foreach (PlayerNetwork p in PlayerNetwork.All)
                if (p != null && p.BuriedWhistling) p.ServerSetBuriedWhistling(false);
            if (modo == Mode.Spots) spots.Finish();
            ProfileService.AwardRound(vincitore, durata, trovati);
            ServerUltimaPartita = Time.realtimeSinceStartupAsDouble;
            Fase(RoundPhase.Reveal, settings.revealSeconds);
            Debug.Log($"[Partita] Fine: {vincitore} ({testo}) dopo {durata:0} s di ricerca");
        }

        /// <summary>La partita si ferma senza vincitori e senza premi.</summary>
        private void Annulla(string testo)
        {
            Debug.Log("[Partita] " + testo);
            TornaInLobby(false);
            message = testo;
            // Nelle stanze si riprova da soli dopo la solita attesa.
            partitaGiocata = false;
            if (primoArrivo >= 0d) primoArrivo = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>Tutti senza ruolo nella sala d'attesa. Nelle stanze Community la sessione finisce qui.</summary>
        private void TornaInLobby(bool finita)
        {
            proiettili.Clear();
            prossimoFischio = 0d;
            foreach (PlayerNetwork p in Presenti.ToList())
            {
                bool inGioco = p.Role != PlayerRole.None;
                if (p.PaintSync != null) p.PaintSync.ServerTogliCloni();
                p.ServerSetRole(PlayerRole.None, 0);
                if (inGioco) p.ServerTeleport(LobbySpawnPosition(p), LobbySpawnRotation);
            }
            message = "";
            ServerUltimaPartita = Time.realtimeSinceStartupAsDouble;
            Fase(RoundPhase.Lobby, 0f);
            // La sala d'attesa torna per intero: la prossima partita da sola aspetta di nuovo (AvvioDaSola).
            if (primoArrivo >= 0d) primoArrivo = Time.realtimeSinceStartupAsDouble;
            if (finita && IsStanza && !stanzaPrivata)
            {
                ServerSessioneChiusa = true;
                RimandaTuttiAllHub(Lingua.N("Partita finita: scegli la prossima mappa dalla lobby"), false);
            }
        }

        /// <summary>Chi lascia la partita a metà torna nella sala d'attesa senza ruolo.</summary>
        [Server]
        public void ServerReturnToLobby(PlayerNetwork player)
        {
            if (player == null || phase == RoundPhase.Lobby || player.Role == PlayerRole.None) return;
            if (player.PaintSync != null) player.PaintSync.ServerTogliCloni();
            player.ServerSetRole(PlayerRole.None, 0);
            player.ServerTeleport(LobbySpawnPosition(player), LobbySpawnRotation);
            InteresseNascondino.Ricalcola();
            Controlla();
        }
    }
}
