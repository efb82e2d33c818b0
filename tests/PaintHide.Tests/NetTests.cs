using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mirror;
using Mirror.SimpleWeb;
using PaintHide.Game;
using PaintHide.Net;
using UnityEngine;
using Xunit;

namespace PaintHide.Tests
{
    // The network jobs: the game's messages on the wire, login with a profile, the lobby's rooms.
    // Server and client live in this one process, on loopback, through the game's network manager.
    public class NetTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "ph-net-" + Guid.NewGuid().ToString("N"));
        PaintHideNetworkManager manager;

        public NetTests()
        {
            EngineHost.Reset();
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("PAINTHIDE_DATA_DIR", dir);
            Environment.SetEnvironmentVariable("PAINTHIDE_HOME", dir);
            Environment.SetEnvironmentVariable("PAINTHIDE_MODO", "lobby");
            Gioco.ForgetStatics();
            GeneratedNetworkCode.InitReadWriters();
        }

        public void Dispose()
        {
            if (manager != null) { manager.StopClient(); manager.StopServer(); }
            EngineHost.Reset();
            Environment.SetEnvironmentVariable("PAINTHIDE_MODO", null);
            Gioco.ForgetStatics();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // The scene's network object: transport, the game's manager (it adds its authenticator) and a player prefab.
        void StartLobby(ushort port)
        {
            var prefab = EngineHost.NewPrefab("Player");
            prefab.AddComponent<NetworkIdentity>();
            prefab.AddComponent<PlayerNetwork>();
            var go = new GameObject("Network");
            go.AddComponent<SimpleWebTransport>();
            manager = go.AddComponent<PaintHideNetworkManager>();
            manager.playerPrefab = prefab;
            EngineHost.SetField(manager, "localPort", port);
            EngineHost.Frame(1 / 60f);
            manager.StartServer();
        }

        static bool Until(Func<bool> done, float seconds = 5f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            for (; DateTime.UtcNow < end; Thread.Sleep(5)) { if (done()) return true; EngineHost.Frame(1 / 60f); }
            return false;
        }

        // Joins as the game's client does, with the code the player typed (or none), until the profile or a refusal
        // arrives; gives the recovery code the server confirmed (in this one process the client is also the host,
        // so the authenticator does not store it: it is taken from the welcome on its way in).
        string Join(string typedCode)
        {
            ProfileClient.PendingCode = typedCode;
            manager.JoinLocal();
            string token = null;
            var onWelcome = typeof(ProfileAuthenticator).GetMethod("OnWelcome", BindingFlags.NonPublic | BindingFlags.Instance);
            NetworkClient.ReplaceHandler<ProfileWelcome>(w => { token = w.token; onWelcome.Invoke(manager.authenticator, new object[] { w }); }, false);
            Assert.True(Until(() => ProfileClient.HasLive || (!NetworkClient.active && manager.LastError.Length > 0)), "no answer to the login");
            return token;
        }

        static PlayerNetwork ServerPlayer => PlayerNetwork.All.First(p => p.connectionToClient != null);

        [Fact]
        public void NewPlayerGetsAProfileThatItsCodeReopensUntilBanned()
        {
            StartLobby(7901);
            PlayerNetwork.SavedName = "Pittore";
            string code = Join("");
            Assert.Equal(code, RecoveryCode.Normalize(code.ToLowerInvariant().Replace('0', 'o')));

            // Buying: refused with too few coins, kept once the coins are there.
            var weapon = WeaponCatalog.All.First(w => w.Price > 0);
            var data = ProfileService.SessionOf(ServerPlayer).Data;
            data.coins = weapon.Price - 1;
            PlayerNetwork.Local.RequestBuyWeapon((int)weapon.Id);
            // The room list asked right after comes back once the purchase has been handled.
            bool listed = false;
            NetworkClient.ReplaceHandler<ListaStanze>(_ => listed = true);
            manager.ChiediStanze();
            Assert.True(Until(() => listed));
            Assert.Equal((false, weapon.Price - 1), (data.Owns((int)weapon.Id), data.coins));
            data.coins = weapon.Price;
            PlayerNetwork.Local.RequestBuyWeapon((int)weapon.Id);
            Assert.True(Until(() => (ProfileClient.Live.owned & (1u << (int)weapon.Id)) != 0));
            Assert.Equal(0, ProfileClient.Live.coins);

            // The code typed on a new connection opens the same profile, purchase included.
            manager.StopClient();
            Assert.Equal(code, Join(code));
            Assert.True(Until(() => PaintHideNetworkManager.ConsumaAvviso().Contains("Pittore")), "no 'profile recovered' notice");
            Assert.NotEqual(0u, ProfileClient.Live.owned & (1u << (int)weapon.Id));
            Assert.Null(RecoveryCode.Normalize(code.Substring(1)));

            // An admin bans the profile: the player is sent off, and the same code is refused at the door.
            Moderazione.Allontana(ServerPlayer, 3600, "prova", "un'ora");
            Assert.True(Until(() => !NetworkClient.active));
            Join(code);
            Assert.False(ProfileClient.HasLive);
            Assert.Contains("allontanato", manager.LastError);
        }

        [Fact]
        public void GameMessagesCrossTheWireWithTheGeneratedSerializers()
        {
            var writer = new NetworkWriter();
            writer.Write(new ListaStanze { giocatori = new[] { 0, 3, 7 }, libere = 2 });
            writer.Write(new AvvisoServer { testo = "Ciao è", scollegato = true });
            writer.Write(new ProfileHello { protocol = ProfileProtocol.Version, token = "T", recoveryCode = "", name = "Pittore", biglietto = "b.i" });
            writer.Write(new ProfileHello { protocol = (byte)(ProfileProtocol.Version - 1), token = "vecchio" });
            var reader = new NetworkReader(writer.ToArray());
            var lista = reader.Read<ListaStanze>();
            Assert.Equal(new[] { 0, 3, 7 }, lista.giocatori);
            Assert.Equal(2, lista.libere);
            var avviso = reader.Read<AvvisoServer>();
            Assert.Equal(("Ciao è", true), (avviso.testo, avviso.scollegato));
            var hello = reader.Read<ProfileHello>();
            Assert.Equal(("T", "Pittore", "b.i"), (hello.token, hello.name, hello.biglietto));
            // A client of another version: only its version is read, so the server can still tell it to reload.
            var old = reader.Read<ProfileHello>();
            Assert.Null(old.token);
        }

        [Fact]
        public void LobbyAnswersNothingBeforeLogin()
        {
            StartLobby(7903);
            // A connection that has not logged in asks for the rooms: no answer, the lobby closes it.
            bool listed = false;
            NetworkClient.Connect("localhost");
            NetworkClient.RegisterHandler<ListaStanze>(_ => listed = true, false);
            Assert.True(Until(() => NetworkClient.isConnected));
            NetworkClient.Send(new RichiestaStanze());
            Assert.True(Until(() => !NetworkClient.active));
            Assert.False(listed);
            NetworkClient.Shutdown();
        }
    }
}
