using System;
using System.Collections.Generic;
using PaintHide.Game;

namespace PaintHide.Bot
{
    /// <summary>
    /// L'aspetto a caso di un bot: taglia, corpo, vestiti e aspetti delle armi.
    /// </summary>
    public static class BotAspetto
    {
        /// <summary>
        /// Per-slot chances, indexed by the slot number cast from PostoVestito. Slots past this
        /// array's length are left empty.
        /// </summary>
        private static readonly double[] ProbabilitaPosto = { 0.45, 0.55, 0.20, 0.35, 0.35 };
        private const double SenzaVestiti = 0.25;
        private const double ConAspetti = 0.40;

        /// <summary>
        /// La taglia di un bot della sala d'aspetto: la prima sei volte su dieci, la seconda
        /// un quarto delle volte, la terza nelle restanti.
        /// </summary>
        public static float TagliaLobby(Random caso)
        {
            double pesca = caso.NextDouble();
            // Uses the thresholds 0.60 and 0.85 on one draw in the range [0, 1).
            return Player.PlayerController.Sizes[pesca < 0.60 ? 0 : pesca < 0.85 ? 1 : 2];
        }

        /// <summary>
        /// Il corpo di un bot: il primo metà delle volte, il secondo tre su dieci, il terzo il resto.
        /// </summary>
        public static int Corpo(Random caso)
        {
            double pesca = caso.NextDouble();
            if (pesca < 0.50) return 0;
            if (pesca < 0.80) return 1;
            return 2;
        }

        /// <summary>
        /// I vestiti di un bot: per ogni posto, con la sua probabilità, un vestito a pagamento
        /// pescato a caso, con i più cari un po' più rari.
        /// </summary>
        public static ulong Vestiti(Random caso)
        {
            // Un quarto dei bot non si veste affatto.
            if (caso.NextDouble() < SenzaVestiti) return 0;
            // Zero means an empty slot, and it is also the result of a failed draw in Pesca.
            int[] nuovo = new int[5];
            for (int posto = 0; posto < nuovo.Length && posto < ProbabilitaPosto.Length; posto++)
            {
                if (caso.NextDouble() < ProbabilitaPosto[posto])
                    nuovo[posto] = Pesca((PostoVestito)posto, caso);
            }
            return VestitiCatalogo.Impacchetta(nuovo);
        }

        /// <summary>
        /// This is a weighted pick over paid items in one slot. It returns 0 when the slot has no
        /// paid items.
        /// </summary>
        private static int Pesca(PostoVestito posto, Random caso)
        {
            double pesoTotale = 0;
            foreach (var def in VestitiCatalogo.Tutti)
                if (def.Posto == posto && def.Prezzo > 0) pesoTotale += Peso(def);
            double colpo = caso.NextDouble() * pesoTotale;
            foreach (var def in VestitiCatalogo.Tutti)
            {
                if (def.Posto != posto || def.Prezzo <= 0) continue;
                colpo -= Peso(def);
                // Cumulative subtraction selects an item in proportion to its weight. Because the
                // draw is below the total, some item is normally reached.
                if (colpo < 0) return def.Id;
            }
            return 0;
        }

        /// <summary>
        /// Weight falls with the square root of the price, and prices under 50 are treated as 50.
        /// For example, a price of 200 gives 1/√200 ≈ 0.071, and a price of 50 gives ≈ 0.141.
        /// </summary>
        private static double Peso(VestitoDef def) => 1.0 / Math.Sqrt(Math.Max(50, def.Prezzo));

        /// <summary>
        /// Gli aspetti delle armi di un bot: quattro volte su dieci da uno a tre, pescati
        /// secondo la rarità, senza doppioni.
        /// </summary>
        public static List<int> AspettiArmi(Random caso)
        {
            var presi = new List<int>();
            if (caso.NextDouble() >= ConAspetti) return presi;
            // Picks 1 to 3 draws. Caso.Next(3) returns 0, 1 or 2.
            int quanti = 1 + caso.Next(3);
            double pesoTotale = 0;
            foreach (var def in SkinCatalogo.Tutte) pesoTotale += SkinCatalogo.Peso(def.Rarita);
            for (int c = 0; c < quanti; c++)
            {
                double colpo = caso.NextDouble() * pesoTotale;
                foreach (var def in SkinCatalogo.Tutte)
                {
                    colpo -= SkinCatalogo.Peso(def.Rarita);
                    if (colpo >= 0) continue;
                    // A repeated draw is skipped without redrawing, so fewer skins than quanti can
                    // result.
                    if (!presi.Contains(def.Id)) presi.Add(def.Id);
                    break;
                }
            }
            return presi;
        }
    }
}
