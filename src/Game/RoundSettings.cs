using System;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Le regole di una partita, scelte nel menu.
    /// </summary>
    [Serializable]
    public struct RoundSettings
    {
        /// <summary>La mappa (RandomMap = una a caso).</summary>
        public byte map;

        /// <summary>Quanti cacciatori (AutoHunters = secondo i giocatori).</summary>
        public byte hunters;

        public short hideSeconds;
        public short searchSeconds;
        public short revealSeconds;
        public byte ammo;
        public short whistleSeconds;
        /// <summary>255: una a caso ogni giro.</summary>
        public const byte RandomMap = 255;

        /// <summary>0: il numero di cacciatori si calcola dai giocatori.</summary>
        public const byte AutoHunters = 0;

        /// <summary>Quanti cacciatori con «Auto»: uno ogni cinque giocatori (di più sulle mappe grandi), almeno uno.</summary>
        public static int CacciatoriAuto(int giocatori, bool mappaGrande)
            => Math.Max(1, mappaGrande ? (giocatori + 3) / 5 : giocatori / 5);

        /// <summary>Le regole predefinite.</summary>
        public static RoundSettings Default => new RoundSettings
        {
            hunters = AutoHunters,
            hideSeconds = 60,
            searchSeconds = 300,
            revealSeconds = 30,
            ammo = 5,
            whistleSeconds = 0,
            map = 0
        };

        /// <summary>Le regole entro i limiti (una mappa che non c'è diventa la prima).</summary>
        public RoundSettings Clamped(int mapCount = 1)
            => new RoundSettings
            {
                hunters = (byte)Math.Clamp((int)hunters, 0, 8),
                hideSeconds = (short)Math.Clamp((int)hideSeconds, 15, 300),
                searchSeconds = (short)Math.Clamp((int)searchSeconds, 60, 900),
                revealSeconds = (short)Math.Clamp((int)revealSeconds, 10, 120),
                ammo = (byte)Math.Clamp((int)ammo, 0, 30),
                whistleSeconds = (short)Math.Clamp((int)whistleSeconds, 0, 120),
                map = map == RandomMap || map < mapCount ? map : (byte)0
            };
    }
}
