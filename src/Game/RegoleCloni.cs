using System;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Le regole dei cloni: quante copie in più ciascuno può richiamare al giro e quanto si aspetta
    /// a ogni richiamo. Predefinitamente, due copie. Dove sceglie l'host, il numero lo tiene l'host e
    /// lo manda ai giocatori (-1 = non ancora ricevuto).
    /// </summary>
    public static class RegoleCloni
    {
        public const int Predefinito = 2;
        public const int MassimoScelto = 5;
        public const int MassimoStanza = 40;
        private const float AttesaMassima = 15f;
        private const float AttesaMinima = 5f;

        private static int? community;

        public static event Action Cambiato;

        // La scelta è dell'host in una modalità e nelle stanze private.
        public static bool SceltaDellHost(GameRound round)
            => round != null && (round.Modo == GameRound.Mode.Spots || (round.IsStanza && round.StanzaPrivata));
        // I cloni in community: dal PAINTHIDE_CLONI_COMMUNITY dell'ambiente (0–5), predefinitamente 2.
        public static int MassimoCommunity
        {
            get
            {
                if (!community.HasValue)
                {
                    string letto = Environment.GetEnvironmentVariable("PAINTHIDE_CLONI_COMMUNITY");
                    // A value that is missing or not a number gives 2; numbers outside the range
                    // are clamped, so 9 becomes 5.
                    community = int.TryParse(letto, out int numero) ? Mathf.Clamp(numero, 0, MassimoScelto) : Predefinito;
                }
                return community.Value;
            }
        }

        // La regola del server: la scelta dell'host dove sceglie lui, altrimenti quella della community.
        public static int ServerMassimo => SceltaDellHost(GameRound.Instance) ? sceltaHost : MassimoCommunity;
        public static void ServerImposta(int numero) => sceltaHost = Mathf.Clamp(numero, 0, MassimoScelto);
        public static void ServerAzzera() => sceltaHost = Predefinito;

        /// <summary>
        /// Stays at the host's last choice until ServerAzzera puts it back to 2.
        /// </summary>
        private static int sceltaHost = Predefinito;

        /// <summary>La regola che è arrivata col countdown (i cloni possibili a tutti, -1 se ancora nulla).</summary>
        public static int Ricevuto { get; private set; } = -1;

        public static void ClientRicevi(int numero)
        {
            Ricevuto = Mathf.Clamp(numero, 0, MassimoScelto);
            Cambiato?.Invoke();
        }

        /// <summary>Chiamato a ogni nuovo giro (sui client): senza il -1 un pannello già aperto mostrerebbe la regola dell'ultimo giro, o una vecchia.</summary>
        public static void ClientDimentica()
        {
            Ricevuto = -1;
            Cambiato?.Invoke();
        }

        /// <summary>Il tempo d'attesa a ogni richiamo: il tempo per nascondersi diviso tra i richiami,
        /// tra AttesaMinima e AttesaMassima (senza cloni, AttesaMassima).</summary>
        public static float Attesa(int massimo, int secondiPerNascondersi)
            => massimo > 0
                ? Mathf.Clamp((float)secondiPerNascondersi / (massimo + 1), AttesaMinima, AttesaMassima)
                : AttesaMassima;
    }
}
