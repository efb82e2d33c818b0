using System.Collections.Generic;
using Mirror;
using PaintHide.Game;
using PaintHide.Player;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Durante <see cref="RoundPhase.Hiding"/> il cercatore non vede chi si
    /// nasconde: il server non gli spedisce neanche l'avatar.
    /// </summary>
    public class InteresseNascondino : InterestManagement
    {
        static InteresseNascondino istanza;

        protected override void OnEnable()
        {
            base.OnEnable();
            istanza = this;
        }

        void OnDisable()
        {
            // Only the active instance clears the static reference, so a second instance disabling
            // leaves the first in place.
            if (istanza == this) istanza = null;
        }

        public static bool Attivo => istanza != null && NetworkServer.active;

        /// <summary>Rivaluta gli osservatori dopo un cambio di ruolo o di
        /// fase.</summary>
        public static void Ricalcola()
        {
            if (istanza != null && NetworkServer.active) istanza.RebuildAll();
        }

        static bool Nascosto(NetworkIdentity identita, NetworkConnectionToClient osservatore)
        {
            // Outside the hiding phase everyone sees everyone.
            if (GameRound.CurrentPhase != RoundPhase.Hiding) return false;
            if (!identita.TryGetComponent(out PlayerNetwork obiettivo) || !obiettivo.IsHider) return false;
            // identity ancora null: l'osservatore non ha ancora un giocatore
            if (osservatore.identity == null || !osservatore.identity.TryGetComponent(out PlayerNetwork obs)) return false;
            // A hunter who has been found sees hiders again.
            return obs.IsHunter && !obs.Found;
        }

        public override bool OnCheckObserver(NetworkIdentity identity, NetworkConnectionToClient newObserver)
        {
            return !Nascosto(identity, newObserver);
        }

        public override void OnRebuildObservers(NetworkIdentity identity, HashSet<NetworkConnectionToClient> newObservers)
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                // Connections not yet ready are skipped, as Mirror spawns nothing to them.
                if (conn == null || !conn.isReady) continue;
                if (Nascosto(identity, conn)) continue;
                newObservers.Add(conn);
            }
        }
    }
}
