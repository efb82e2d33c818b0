using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// La progressione del videogioco: livelli, xp e monete.
    /// I livelli costano sempre di più: per arrivare a un livello serve xp = 50 * livello * (livello - 1),
    /// quindi ogni livello costa 100 xp più del precedente (livello 2 = 100 xp, livello 3 = 300…).
    /// </summary>
    public static class Progression
    {
        public const int MaxLevel = 99;
        public const int ParticipationCoins = 5;
        public const int ParticipationXp = 20;
        public const int WinCoins = 15;
        public const int WinXp = 25;
        /// <summary>Scovare un nascosto (per un cacciatore).</summary>
        public const int FindCoins = 8;
        public const int FindXp = 10;
        /// <summary>
        /// The finds counted toward a reward per round stop at 5.
        /// </summary>
        public const int MaxRewardedFinds = 5;
        /// <summary>Sopravvivere alla caccia (da nascosto).</summary>
        public const int SurviveCoins = 10;
        public const int SurviveXp = 15;
        public const int RoundCoinCap = 80;
        public const int RoundXpCap = 120;
        public const int DailyCoinCap = 600;

        // Monete dai video: quante per video, quanti al giorno e quanto deve durare un video.
        public const int MonetePerVideo = 30;
        public const int VideoAlGiorno = 5;
        public const int RaddoppiAlGiorno = 5;
        public const float VideoMinSecondi = 10f;
        public const float VideoMaxSecondi = 300f;

        /// <summary>Minimo di giocatori perché la partita dia i premi.</summary>
        public const int MinRewardedPlayers = 2;

        /// <summary>Tempo minimo di cerca per una vittoria che dà i premi.</summary>
        public const float MinSearchSecondsForWin = 45f;

        /// <summary>Xp cumulato per raggiungere un livello (100 per il 2, 300 per il 3, 600 per il 4…).</summary>
        public static int XpForLevel(int level) => SpotPointsPerXp * level * (level - 1);

        /// <summary>Il livello corrispondente all'xp cumulato.</summary>
        public static int LevelForXp(int xp)
        {
            int level = 1;
            // xp at or above the level 99 threshold still gives 99.
            while (level < MaxLevel && xp >= XpForLevel(level + 1))
                level++;

            return level;
        }

        /// <summary>Quanto manca per il livello successivo, da 0 (inizia) a 1 (sta per salire).</summary>
        public static float LevelProgress(int xp)
        {
            int level = LevelForXp(xp);
            // At the top level the bar shows full, since there is no next threshold to divide by.
            if (level >= MaxLevel)
                return 1f;

            int floor = XpForLevel(level);
            int next = XpForLevel(level + 1);
            // Example: 400 xp is level 3 (300 to 600), so (400-300)/300 = 0.33.
            return Mathf.Clamp01((float)(xp - floor) / (next - floor));
        }

        /// <summary>Punti di abilità per 1 moneta da bersaglio.</summary>
        public const int SpotPointsPerCoin = 40;
        /// <summary>Tetto delle monete da bersagli.</summary>
        public const int MaxSpotCoins = 25;
        /// <summary>Punti di abilità per 1 xp.</summary>
        public const int SpotPointsPerXp = 50;
        /// <summary>Tetto dell'xp da bersagli.</summary>
        public const int MaxSpotXp = 20;
    }
}
