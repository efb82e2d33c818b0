using System.Linq;
using PaintHide.Game;
using PaintHide.Net;
using UnityEngine;
using Xunit;

namespace PaintHide.Tests
{
    // One short test a job (../shared/JOBS.md), each from the program's start.
    public class JobsTests
    {
        [Fact]
        public void Job01StartMenuShowsNameStatusAndButtons()
        {
            using var gioco = new Gioco();
            gioco.Wait(0.5f);
            Assert.Contains("Crediti", gioco.Screen);
            // A typed name is cleaned as a button saves it; the status line tells why nobody answered.
            UnityEngine.EventSystems.EventSystem.HostClick(GameObject.Find("Nome"));
            UnityEngine.InputSystem.Keyboard.HostType(new string('\b', 12) + "  <Mario>  \n");
            gioco.Wait(0.1f);
            EngineHost.SetField(PaintHideNetworkManager.Instance, "localPort", (ushort)7974);   // nobody listens there
            gioco.Press("Entra nella prova sul tuo PC");
            Assert.True(gioco.UntilReal(() => gioco.Screen.Contains("Server non raggiungibile"), 10), gioco.Screen);
            Assert.Contains("Gioca da solo con i bot", gioco.Screen);

            using var dopo = new Gioco(("PAINTHIDE_HOME", gioco.Home));   // the game again, on the same computer
            Assert.Equal("Mario", GameObject.Find("Nome").GetComponent<UnityEngine.UI.InputField>().text);
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job02SoloGameWithBotsPlaysARoundToAWinner()
        {
            using var gioco = new Gioco();
            gioco.Press("Gioca da solo con i bot");
            Assert.True(gioco.Until(() => PlayerNetwork.All.Count == 4, 20));
            Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Hiding, 60));
            // The HUD's match bar shows the phase and the time left.
            gioco.Wait(0.5f);
            Assert.Contains(PlayerNetwork.Local.IsHunter ? "aspetta" : "nasconditi", gioco.Screen);
            Assert.Matches(@"(?m)^\d+:\d\d$", gioco.Screen);
            Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Reveal, 400));
            Assert.NotEqual(RoundWinner.None, GameRound.Instance.Winner);
            Assert.Empty(gioco.Exceptions);
        }

        // The solo player is the host as the creator of a private room is (the same menu page, the same
        // RequestStartRound to the server's ServerStartCountdown); a private room holds no bots, so a match
        // there would take a second person and real time. The room's code on the page: Job07.
        [Fact]
        public void Job02And07HostStartsEachRoundFromTheRulesPageAndTheLobbyComesBackBetween()
        {
            using var gioco = new Gioco();
            gioco.PlaySolo();
            Regole(gioco);
            Assert.Contains("Scegli le regole e avvia la partita", gioco.Screen);
            gioco.Press("Meno Mappa");
            Assert.Contains("Mappa: una a caso", gioco.Screen);
            gioco.Press("Più Mappa");
            for (int i = 0; i < 3; i++) gioco.Press("Meno Nascondersi");   // 60 → 15 s
            for (int i = 0; i < 8; i++) gioco.Press("Meno Ricerca");       // 300 → 60 s
            for (int i = 0; i < 4; i++) gioco.Press("Meno Soluzione");     // 30 → 10 s
            Assert.Contains("Per nascondersi: 15 s", gioco.Screen);
            gioco.Press("AVVIA LA PARTITA");
            // The countdown, then hiding on the chosen map for the chosen time (a round by itself waits 30 s).
            Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Hiding, 8));
            Assert.Equal((0, 15, 60, 10), (GameRound.Instance.CurrentMap, (int)GameRound.Instance.Settings.hideSeconds,
                (int)GameRound.Instance.Settings.searchSeconds, (int)GameRound.Instance.Settings.revealSeconds));
            Assert.True(GameRound.Instance.SecondsLeft <= 15f);
            // After the reveal the lobby phase stays: the next round waits for the host or the lobby's time.
            Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Lobby, 90));
            Assert.False(gioco.Until(() => GameRound.CurrentPhase != RoundPhase.Lobby, 20));
            // The second round from the page, which keeps the last rules.
            Regole(gioco);
            gioco.Press("Più Nascondersi");
            Assert.Contains("Per nascondersi: 30 s", gioco.Screen);
            gioco.Press("AVVIA LA PARTITA");
            Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Hiding, 8));
            Assert.Equal((30, 60), ((int)GameRound.Instance.Settings.hideSeconds, (int)GameRound.Instance.Settings.searchSeconds));
            Assert.Empty(gioco.Exceptions);
        }

        // Esc, then the host's entry in the menu.
        static void Regole(Gioco gioco)
        {
            UnityEngine.InputSystem.Keyboard.HostTap(UnityEngine.InputSystem.Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Regole della partita");
        }

        [Fact]
        public void Job02SecondSoloGameAfterLeavingMidRoundStartsCleanWithItsBots()
        {
            // A hider leaves in the hiding phase (the round goes on without him), then plays alone again.
            using var gioco = JobsPlayTests.Partita(PlayerRole.Hider, RoundPhase.Hiding);
            UnityEngine.InputSystem.Keyboard.HostTap(UnityEngine.InputSystem.Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Esci");
            Assert.True(gioco.Until(() => gioco.Screen.Contains("Gioca da solo con i bot"), 5), gioco.Screen);
            PlayerNetwork io = gioco.PlaySolo();
            Assert.Equal(RoundPhase.Lobby, GameRound.CurrentPhase);
            Assert.Equal(PlayerRole.None, io.Role);
            Assert.Equal(3, PlayerNetwork.All.Count(p => p.IsBot));
            Assert.Empty(gioco.Exceptions);
        }
    }
}
