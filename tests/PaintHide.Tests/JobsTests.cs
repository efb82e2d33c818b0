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
            string screen = gioco.Screen;
            Assert.Contains("Gioca da solo con i bot", screen);
            Assert.Contains("Crediti", screen);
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
