using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Mirror;
using PaintHide.Core;
using PaintHide.Game;
using PaintHide.Net;
using PaintHide.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PaintHide.Tests
{
    // The online jobs, from the program's start: the client here, the lobby and the room servers as their own processes.
    public class JobsOnlineTests
    {
        // The lobby and rooms as processes; the client's local-test port (the scene's localPort) points at the given one.
        static PaintHideNetworkManager Servers(Gioco gioco, ushort lobby, ushort room = 0, ushort joinPort = 0)
        {
            gioco.Server(lobby, "-modo", "lobby");
            if (room != 0) gioco.Server(room, "-modo", "partita", "-stanza", "stanza01");
            var manager = PaintHideNetworkManager.Instance;
            EngineHost.SetField(manager, "localPort", joinPort != 0 ? joinPort : lobby);
            return manager;
        }

        // "Entra nella prova sul tuo PC", pressed again while the server is still starting, until the condition holds.
        static void Join(Gioco gioco, Func<bool> until)
        {
            Assert.True(gioco.UntilReal(() =>
            {
                if (until()) return true;
                if (!NetworkClient.active && gioco.Screen.Contains("Entra nella prova sul tuo PC")) gioco.Press("Entra nella prova sul tuo PC");
                return false;
            }, 40), "not there:\n" + gioco.Screen + "\n" + PaintHideNetworkManager.Instance.LastError);
        }

        static bool InHub() => PlayerNetwork.Local != null && ProfileClient.HasLive && GameRound.Instance.IsHub && !PaintHideNetworkManager.Instance.InTrasferimento;
        static bool InRoom() => PlayerNetwork.Local != null && GameRound.Instance.IsStanza && !PaintHideNetworkManager.Instance.InTrasferimento;
        static InfoStanza Room => Stanze.LeggiFile<InfoStanza>(Stanze.FileStato("stanza01")) ?? new InfoStanza();

        // The in-game menu (Esc), then its community panel.
        static void Community(Gioco gioco)
        {
            Keyboard.HostTap(Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Community");
        }

        // The site's front: nginx with the shipped configuration, in a folder of its own with a certificate for localhost made there.
        static Process Front(Gioco gioco, string folder)
        {
            Directory.CreateDirectory(folder);
            File.CreateSymbolicLink(Path.Combine(folder, "nginx.conf"), Path.Combine(Gioco.Root, "stubs/Fronte/nginx.conf"));
            var openssl = new ProcessStartInfo("openssl") { RedirectStandardError = true };
            foreach (string a in new[] { "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=localhost",
                         "-addext", "subjectAltName=DNS:localhost", "-keyout", "localhost.key", "-out", "localhost.crt" }) openssl.ArgumentList.Add(a);
            openssl.WorkingDirectory = folder;
            using (Process made = Process.Start(openssl)) { made.StandardError.ReadToEnd(); made.WaitForExit(); }
            var nginx = new ProcessStartInfo("nginx") { RedirectStandardError = true };
            foreach (string a in new[] { "-p", folder, "-c", "nginx.conf", "-g", "daemon off;" }) nginx.ArgumentList.Add(a);
            return Process.Start(nginx);
        }

        [Fact]
        public void Job03PlayOnlineGoesThroughTheFrontToTheLobbyAndToARoomByItsPath()
        {
            using var gioco = new Gioco();
            // The ports the front forwards to: "/" the lobby, "/stanza01" the room.
            Servers(gioco, 7778, 7790);
            string folder = Path.Combine(gioco.Home, "fronte");
            using Process front = Front(gioco, folder);
            try
            {
                // The player's program, trusting the front's certificate (read when the process starts).
                Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(folder, "localhost.crt"));
                Process client;
                try { client = gioco.Play(0, "-server", "localhost"); }
                finally { Environment.SetEnvironmentVariable("SSL_CERT_FILE", null); }
                Assert.True(gioco.UntilReal(() => File.Exists(Stanze.FileLobby("lobby")) && File.Exists(Stanze.FileStato("stanza01")), 40), gioco.Output.ToString());
                Assert.False(front.HasExited, front.HasExited ? front.StandardError.ReadToEnd() : "");
                client.StandardInput.WriteLine("wait 1");
                client.StandardInput.WriteLine("click Gioca online");
                // wss://localhost:443/ reaches the lobby through the front, which logs the player in: the profile's bar shows.
                Assert.True(gioco.UntilReal(() =>
                {
                    client.StandardInput.WriteLine("screen");
                    Thread.Sleep(500);
                    return gioco.Output.ToString().Contains("[button Liv. 1]");
                }, 30), gioco.Output.ToString());
                // From the hub to a room: the lobby books stanza01, and the client goes to wss://localhost:443/stanza01.
                client.StandardInput.WriteLine("key Escape");
                client.StandardInput.WriteLine("click Community");
                client.StandardInput.WriteLine("wait 3");
                client.StandardInput.WriteLine("click Mappa 0");
                Assert.True(gioco.UntilReal(() => Room.giocatori == 1, 30), gioco.Output.ToString());
                // The front logs a WebSocket once it closes.
                client.StandardInput.WriteLine("quit");
                string log = Path.Combine(folder, "access.log");
                Assert.True(gioco.UntilReal(() => File.ReadAllText(log).Contains("\"GET /stanza01 HTTP/1.1\" 101"), 10), File.ReadAllText(log));
                Assert.Contains("\"GET / HTTP/1.1\" 101", File.ReadAllText(log));
            }
            finally { front.Kill(true); front.WaitForExit(); }
        }

        [Fact]
        public void Job04JoinLocalLogsInWithAProfileInTheHub()
        {
            using var gioco = new Gioco();
            Servers(gioco, 7950);
            Join(gioco, InHub);
            Assert.Equal(PlayerNetwork.SavedName, ProfileClient.Live.name);
            Assert.DoesNotContain("Entra nella prova sul tuo PC", gioco.Screen);
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job06CommunityPanelListsRoomsAndJoinsAPublicMapRoomWithTicket()
        {
            using var gioco = new Gioco();
            Servers(gioco, 7952, 7953);
            Join(gioco, InHub);
            int libere = -1;
            Action<ListaStanze> onList = l => libere = l.libere;
            PaintHideNetworkManager.ListaStanzeRicevuta += onList;
            try
            {
                Community(gioco);
                Assert.True(gioco.UntilReal(() => libere == 1, 30), "the room's status never reached the list");
            }
            finally { PaintHideNetworkManager.ListaStanzeRicevuta -= onList; }
            gioco.Press("Mappa 0");
            // The lobby books the room and hands a ticket; the room admits the player into that session.
            Assert.True(gioco.UntilReal(() => InRoom() && Room.giocatori == 1, 30), gioco.Screen);
            Assert.Equal((0, false), (Room.mappa, GameRound.Instance.StanzaPrivata));
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job07PrivateRoomWrongCodeThenCreate()
        {
            using var gioco = new Gioco();
            Servers(gioco, 7955, 7956);
            Join(gioco, () => InHub() && File.Exists(Stanze.FileStato("stanza01")));
            Community(gioco);
            gioco.Press("Stanza privata");
            UnityEngine.EventSystems.EventSystem.HostClick(GameObject.Find("Campo codice"));
            Keyboard.HostType("zzzz");
            gioco.Wait(0.1f);
            gioco.Press("ENTRA");
            Assert.True(gioco.UntilReal(() => gioco.Screen.Contains("Nessuna stanza con questo codice"), 10), gioco.Screen);
            Assert.True(GameRound.Instance.IsHub);
            gioco.Wait(4.1f);   // the panel's pause between requests
            gioco.Press("CREA STANZA PRIVATA");
            Assert.True(gioco.UntilReal(() => InRoom() && Room.giocatori == 1, 30), gioco.Screen);
            Assert.True(GameRound.Instance.StanzaPrivata);
            Assert.Equal(Room.codice, GameRound.Instance.CodiceStanza);
            Assert.Equal(Stanze.LunghezzaCodice, Room.codice.Length);
            // The creator is the room's host and reads the code on the rules page of the menu.
            Assert.True(gioco.UntilReal(() => PlayerNetwork.Local.IsHost, 5));
            Keyboard.HostTap(Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Regole della partita");
            Assert.Contains("Codice della stanza: " + Room.codice, gioco.Screen);
            // Alone, the host's start is refused, and the server's notice says why.
            gioco.Press("AVVIA LA PARTITA");
            Assert.True(gioco.UntilReal(() => gioco.Screen.Contains("Servono almeno due giocatori"), 5), gioco.Screen);
            Assert.Equal(RoundPhase.Lobby, GameRound.CurrentPhase);
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job08And30EndOfMatchShowsResultsAndRewardWithoutVideoThenBackToTheLobby()
        {
            using var gioco = new Gioco();
            PaintHide.Bot.BotImpostazioni.ScriviCommunity(3);
            Servers(gioco, 7965, 7966);
            Join(gioco, () => InHub() && File.Exists(Stanze.FileStato("stanza01")));
            RoundRewardMessage? premio = null;
            Action<RoundRewardMessage> onPremio = r => premio = r;
            ProfileClient.RewardReceived += onPremio;
            try
            {
                Community(gioco);
                gioco.Press("Mappa 0");
                Assert.True(gioco.UntilReal(() => InRoom() && GameRound.CurrentPhase == RoundPhase.Searching, 120), gioco.Screen);
                // A hunter fires its shots (HunterGun, a click each): out of ammo the round ends; a hider waits for the bot's hunter or the time.
                int n = 0;
                Assert.True(gioco.UntilReal(() =>
                {
                    if (PlayerNetwork.Local.IsHunter) Mouse.HostButton(0, ++n % 20 == 1);
                    return GameRound.CurrentPhase == RoundPhase.Reveal;
                }, 320), $"{GameRound.CurrentPhase} {PlayerNetwork.Local.Role}");
                Mouse.HostButton(0, false);
                // The screen opens by itself at Reveal with the winner, the results and the reward.
                Assert.True(gioco.UntilReal(() => premio != null && gioco.Screen.Contains("VINCONO I"), 10), gioco.Screen);
            }
            finally { ProfileClient.RewardReceived -= onPremio; }
            Assert.True(premio.Value.coins > 0);
            Assert.Contains($"+{premio.Value.coins} monete", gioco.Screen);
            gioco.Press("SALTA");
            // The choice: no doubling video (the ad service is never ready), next map or back to the lobby.
            Assert.False(Pubblicita.PremioPronto);
            Assert.DoesNotContain("RADDOPPIA", gioco.Screen);
            Assert.DoesNotContain("Guarda un video", gioco.Screen);
            gioco.Press("CONTINUA A GIOCARE");
            Assert.Contains("Continua a giocare: scegli la mappa", gioco.Screen);
            Keyboard.HostTap(Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("TORNA ALLA LOBBY");
            Assert.True(gioco.UntilReal(() => InHub(), 30), gioco.Screen);
            Assert.False(FinePartita.Aperta);
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job23MapListIsReadAndTheYardOpensForARoundInTheRoom()
        {
            using var gioco = new Gioco();
            PaintHide.Bot.BotImpostazioni.ScriviCommunity(3);   // the admins' setting: three bots in community rooms
            Servers(gioco, 7958, 7959);
            // The map server is out of reach: the list saved before (the stand-in's, no downloadable map) is used.
            Assert.True(gioco.Until(() => CaricaMappe.MappeDisponibili == 0 && MappaInfo.Trova(0) != null, 5));
            Join(gioco, () => InHub() && File.Exists(Stanze.FileStato("stanza01")));
            Community(gioco);
            gioco.Press("Mappa 0");
            Assert.True(gioco.UntilReal(() => InRoom(), 30), gioco.Screen);
            // The room starts its first round by itself (with its bots) on the booked map.
            Assert.True(gioco.UntilReal(() => GameRound.CurrentPhase == RoundPhase.Hiding, 60), $"{GameRound.CurrentPhase} '{GameRound.Instance.Message}' with {PlayerNetwork.All.Count} players");
            Assert.Equal(0, GameRound.Instance.CurrentMap);
            Assert.Equal(0, Room.mappa);
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job26LobbyDeletesTheProfileAndSendsIdlePlayersAway()
        {
            using var gioco = new Gioco(("PAINTHIDE_PROVA_INATTIVI", "1"));   // idle times scaled by 0.05 for tests
            try
            {
                Servers(gioco, 7961);
                Join(gioco, InHub);
                PlayerNetwork.Local.RichiediEliminazioneProfilo();
                Assert.True(gioco.UntilReal(() => gioco.Screen.Contains("Profilo eliminato"), 10), gioco.Screen);
                Assert.False(ProfileClient.HasAny);
                // Back in with a new profile, then standing still: a warning, then the lobby closes the connection.
                Join(gioco, InHub);
                Assert.True(gioco.UntilReal(() => gioco.Screen.Contains("Sei fermo da un po'"), 40), gioco.Screen);
                Assert.True(gioco.UntilReal(() => gioco.Screen.Contains("Sei stato fermo troppo a lungo"), 15), gioco.Screen);
                Assert.False(NetworkClient.active);
                Assert.Empty(gioco.Exceptions);
            }
            finally { Environment.SetEnvironmentVariable("PAINTHIDE_PROVA_INATTIVI", null); }
        }

        // A full lobby (one seat, taken by the console game) and a "lobby2" whose file still says it has room but that
        // is the same server: the redirects stop after the allowed number, and the menu says why.
        [Fact]
        public void Job26RedirectsBetweenFullLobbiesStopWithTheirReason()
        {
            using var gioco = new Gioco();
            gioco.Server(7778, "-modo", "lobby", "-posti", "1");
            var altro = gioco.Play(0).StandardInput;
            altro.WriteLine("wait 2");
            altro.WriteLine("click Entra in locale");
            Assert.True(gioco.UntilReal(() => Stanze.LeggiLobby().Exists(l => l.nome == "lobby" && l.giocatori == 1), 60), gioco.Output.ToString());
            Stanze.Scrivi(Stanze.FileLobby("lobby2"), new InfoLobby { nome = "lobby2", porta = 7778, posti = 1, aggiornato = Stanze.Adesso + 60 });
            Join(gioco, () => gioco.Screen.Contains("Tutte le lobby sono piene"));
            Assert.False(NetworkClient.active);
            Assert.Empty(gioco.Exceptions);
        }

        // Two people in the lobby, this client and the console game as its own process: the menu's players
        // page mutes the other's chat here and reports him to the lobby's moderation.
        [Fact]
        public void Job17And26PlayersPageMutesAnotherPlayerAndReportsHimToTheServer()
        {
            using var gioco = new Gioco();
            Servers(gioco, 7778);   // the port the console game's "Entra nella prova sul tuo PC" joins
            Join(gioco, InHub);
            (PlayerNetwork chi, string testo) chat = default;
            Action<PlayerNetwork, string> onChat = (p, t) => chat = (p, t);
            PlayerNetwork.ChatReceived += onChat;
            try
            {
                var altro = gioco.Play(0).StandardInput;
                altro.WriteLine("wait 2");   // its first frames: the start menu set up, as a person sees it
                altro.WriteLine("click Entra in locale");
                altro.WriteLine("wait 10");
                altro.WriteLine("key T");
                altro.WriteLine("type ciao dal secondo");
                Assert.True(gioco.UntilReal(() => chat.testo == "ciao dal secondo", 60), gioco.Output.ToString());
                PlayerNetwork lui = chat.chi;
                Assert.Contains("ciao dal secondo", gioco.Screen);

                Keyboard.HostTap(Key.Escape);
                gioco.Wait(0.1f);
                gioco.Press("Giocatori");
                gioco.Press(lui.PlayerName);
                gioco.Press("Silenzia la chat");
                altro.WriteLine("wait 1.5");   // the server takes one line a second
                altro.WriteLine("key T");
                altro.WriteLine("type ancora io");
                Assert.True(gioco.UntilReal(() => chat.testo == "ancora io", 20));   // it arrives, and does not show
                Assert.DoesNotContain("ancora io", gioco.Screen);

                gioco.Press("Segnala");
                string segnalazioni = Path.Combine(Stanze.Radice, "moderazione", "segnalazioni");
                Assert.True(gioco.UntilReal(() => Directory.Exists(segnalazioni) && Directory.GetFiles(segnalazioni).Length == 1, 10));
                string segnalazione = File.ReadAllText(Directory.GetFiles(segnalazioni)[0]);
                Assert.Contains($"\"segnalato\":\"{lui.PlayerName}\"", segnalazione);
                Assert.Contains("\"chat\":[\"ciao dal secondo\",\"ancora io\"]", segnalazione);
                gioco.Press("Togli il silenzio");   // the muted list is static: leave it empty
            }
            finally { PlayerNetwork.ChatReceived -= onChat; }
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job27RoomAdmitsOnlyWithATicketAndFreesTheSessionWhenLeft()
        {
            using var gioco = new Gioco();
            // Straight to the room's port, without the lobby's ticket: refused at the door.
            var manager = Servers(gioco, 7963, 7964, joinPort: 7964);
            Join(gioco, () => gioco.Screen.Contains("Per entrare in una stanza passa dalla lobby"));
            Assert.Null(PlayerNetwork.Local);
            // Through the lobby: the room takes the booking, then frees the session once the player goes back.
            EngineHost.SetField(manager, "localPort", (ushort)7963);
            Join(gioco, () => InHub() && Room.Stato == StatoStanza.Libera);
            Community(gioco);
            gioco.Press("Mappa 0");
            Assert.True(gioco.UntilReal(() => InRoom() && Room.giocatori == 1 && Room.sessione != "", 30), gioco.Screen);
            Keyboard.HostTap(Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Torna alla lobby");
            Assert.True(gioco.UntilReal(() => InHub() && Room.Stato == StatoStanza.Libera && Room.mappa == -1, 30), gioco.Screen);
            Assert.False(File.Exists(Stanze.FilePrenotazione("stanza01")));
            Assert.Empty(gioco.Exceptions);
        }
    }
}
