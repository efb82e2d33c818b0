using System;
using System.Linq;
using Mirror;
using PaintHide.Game;
using PaintHide.Net;
using UnityEngine;
using Xunit;

namespace PaintHide.Tests
{
    // The Mirror replacement's remote calls (woven into the game's PlayerNetwork and PlayerPaintSync) between
    // this client, a lobby server process and a second client process.
    public class MirrorTests
    {
        [Fact]
        public void CommandsRpcsAndServerOnlyMethodsBetweenClientAndServerProcess()
        {
            using var gioco = new Gioco();
            gioco.Server(7778, "-modo", "lobby");   // the port "Entra nella prova sul tuo PC" joins
            Assert.True(gioco.UntilReal(() =>
            {
                if (PlayerNetwork.Local != null && ProfileClient.HasLive) return true;
                if (!NetworkClient.active && gioco.Screen.Contains("Entra nella prova sul tuo PC")) gioco.Press("Entra nella prova sul tuo PC");
                return false;
            }, 40), gioco.Screen);
            PlayerNetwork io = PlayerNetwork.Local;
            // A TargetRpc reaches its target: the clone rule this client asked for at the start.
            Assert.True(gioco.UntilReal(() => RegoleCloni.Ricevuto >= 0, 5));

            // Command → SyncVar: the saved name (a "Giocatore" and three digits) sent at the start comes back from the server.
            Assert.True(gioco.UntilReal(() => io.PlayerName == PlayerNetwork.SavedName, 5));

            // Command → ClientRpc to the observers: the chat line comes back on this client's copy of the sender.
            (PlayerNetwork chi, string testo) chat = default;
            int cassa = -1;
            Action<PlayerNetwork, string> onChat = (p, t) => chat = (p, t);
            Action<int> onCassa = c => cassa = c;
            PlayerNetwork.ChatReceived += onChat;
            PlayerNetwork.CassaAperta += onCassa;
            try
            {
                io.SendChat("  ciao a tutti ");
                Assert.True(gioco.UntilReal(() => chat.testo != null, 5));
                Assert.Equal((io, "ciao a tutti"), chat);

                // A TargetRpc called on the client does not run here.
                io.TargetCassa(7);
                gioco.Wait(0.1f);
                Assert.Equal(-1, cassa);

                // Command → TargetRpc to the owner: a crate that does not exist answers 0.
                io.RequestApriCassa(255, 0);
                Assert.True(gioco.UntilReal(() => cassa == 0, 5));
            }
            finally
            {
                PlayerNetwork.ChatReceived -= onChat;
                PlayerNetwork.CassaAperta -= onCassa;
            }

            // Command → [SyncVar(hook)] and TargetRpc: trying weapon 1 on the range syncs the practice
            // weapon, whose hook here resizes the gun (ModelScale 0.72), and teleports this player there.
            Transform fucile = io.GunModel.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "Fucile");
            float scala = fucile.localScale.x;
            io.RequestEnterRange(1);
            Assert.True(gioco.UntilReal(() => io.Practicing && Mathf.Abs(fucile.localScale.x - scala * 0.72f) < 0.001f, 5));
            Assert.True(gioco.UntilReal(() => PaintHide.Game.PracticeRange.Instance.Contains(io.transform.position), 5));

            // A [Server] method called on the client does not run (the role stays as the server set it).
            io.ServerSetRole(PlayerRole.Hunter, 5);
            Assert.Equal((PlayerRole.None, 0), (io.Role, io.Ammo));

            // A TargetRpc reaches only its target: a second person (the console game) joins and asks
            // for the clone rule; the answer does not come here.
            RegoleCloni.ClientDimentica();
            gioco.Play(0).StandardInput.WriteLine("click Entra in locale");
            Assert.True(gioco.UntilReal(() => gioco.Output.ToString().Contains("Entrato: conn 2"), 40), gioco.Output.ToString());
            gioco.UntilReal(() => false, 3);
            Assert.Equal(-1, RegoleCloni.Ricevuto);
            Assert.Empty(gioco.Exceptions);
        }
    }
}
