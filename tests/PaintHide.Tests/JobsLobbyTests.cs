using System.Linq;
using PaintHide.Bot;
using PaintHide.Core;
using PaintHide.Game;
using PaintHide.Net;
using PaintHide.Player;
using PaintHide.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace PaintHide.Tests
{
    // Jobs 17, 22, 24, 25 (../shared/JOBS.md) from the program's start, in the solo game with bots.
    public class JobsLobbyTests
    {
        static void Say(Gioco gioco, string text)
        {
            Keyboard.HostTap(Key.T);
            gioco.Wait(0.1f);
            Keyboard.HostType(text);
            gioco.Wait(0.1f);
            Keyboard.HostTap(Key.Enter);
            gioco.Wait(1.2f);   // the server takes one message a second
        }

        [Fact]
        public void Job17ChatSendsFiltersAndMutes()
        {
            using var gioco = new Gioco();
            PlayerNetwork me = gioco.PlaySolo();
            Say(gioco, "ciao a tutti");
            Assert.Contains(me.PlayerName + "</color>   ciao a tutti", gioco.Screen);
            Say(gioco, "sei uno stronzo");
            Assert.Contains("sei uno *******", gioco.Screen);
            Silenziati.Cambia(me.netId);
            Say(gioco, "non mi vedi");
            Assert.DoesNotContain("non mi vedi", gioco.Screen);
            Silenziati.Cambia(me.netId);   // unmuted again (the list is static: leave it empty)
            Say(gioco, "di nuovo");
            Assert.Contains("di nuovo", gioco.Screen);
            Assert.Empty(gioco.Exceptions);
        }

        [Fact]
        public void Job22KeysTriggerTheBarAndItsEditFromTheSettingsOutlivesARestart()
        {
            using var gioco = JobsPlayTests.Partita(PlayerRole.Hider, RoundPhase.Hiding);
            PlayerNetwork me = PlayerNetwork.Local;
            Keyboard.HostTap(Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Impostazioni");
            gioco.Press("Comandi");
            gioco.Press("Modifica i pulsanti");
            gioco.Press("Pulsante 1");      // in edit mode a click selects, it does not act
            gioco.Press("Clona");
            gioco.Press("Fatto");
            Assert.Contains("Modifica i pulsanti", gioco.Screen);   // back on the settings
            Keyboard.HostTap(Key.Escape);
            gioco.Wait(0.1f);
            gioco.Press("Pulsante 1");      // out of edit mode the slot acts: a clone
            Assert.True(gioco.Until(() => CloniGiocatore.Di(me).Cloni.Count == 1, 3), gioco.Screen);
            Keyboard.HostTap(Key.Digit3);   // the third button: paint mode
            gioco.Wait(0.1f);
            Assert.Equal(PlayerMode.Paint, me.Modes.Mode);

            using var dopo = new Gioco(("PAINTHIDE_HOME", gioco.Home));   // the game again, on the same computer
            dopo.PlaySolo();
            Assert.Equal(GameAction.Clona, Object.FindFirstObjectByType<ActionBar>()[0].Action);
            Assert.Contains("Clona", dopo.Screen);
            Assert.Empty(gioco.Exceptions);
        }
    
        [Fact]
        public void Job24SpotsModeScoresStillHidersAndShowsTheRanking()
        {
            using var gioco = new Gioco(("PAINTHIDE_MODALITA", "spots"));   // the process's setting (README)
            try
            {
                gioco.PlaySolo();
                // Points come only while a hunter sees a still hider: a round where the bots found
                // everyone first scores none, so up to three rounds are played.
                for (int giro = 0; giro < 3; giro++)
                {
                    Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Reveal, 400));
                    if (PlayerNetwork.All.Any(p => p.IsHider && p.ServerSpotPoints > 0)) break;
                    Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Lobby, 60));
                }
                Assert.Contains(PlayerNetwork.All, p => p.IsHider && p.ServerSpotPoints > 0);
                gioco.Wait(0.2f);
                Assert.Contains("Mimetismo: classifica finale", gioco.Screen);
                Assert.Empty(gioco.Exceptions);
            }
            finally { System.Environment.SetEnvironmentVariable("PAINTHIDE_MODALITA", null); }
        }

        [Fact]
        public void Job25BotHidersTakeASpotAndBotHuntersShoot()
        {
            using var gioco = new Gioco();
            PlayerNetwork me = gioco.PlaySolo();
            for (int i = 0; i < 6; i++)
            {
                Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Hiding, 60));
                if (!me.IsHunter) break;
                me.RequestReturnToLobby();   // a hunter bot is wanted: leave until the round gives one
                Assert.True(gioco.Until(() => GameRound.CurrentPhase == RoundPhase.Lobby, 5));
            }
            Assert.True(me.IsHider);
            Assert.True(gioco.Until(() => Object.FindObjectsByType<BotCervello>(FindObjectsSortMode.None).Any(b => b.Nascosto), 60));
            Assert.True(gioco.Until(() => Object.FindObjectsByType<BotCacciatore>(FindObjectsSortMode.None).Any(b => b.Colpi > 0), 300));
            Assert.Empty(gioco.Exceptions);
        }
    }
}
