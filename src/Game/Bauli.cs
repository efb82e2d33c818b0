/*
 * Defines the shop's chests, the prizes they can give and how prizes are drawn. Pescabili gathers
 * the skins and clothes the player does not own yet. Calcola turns that list into displayed odds,
 * and Estrai draws one prize from it using three random values. Both go through the same rarity
 * weights and coin share, so shown and actual odds agree. Prizes pack into a 16-bit code through
 * Codice and unpack through Da, and rarity values are used as array indexes 0 to 3 throughout.
 */
namespace PaintHide.Game
{
    using System;
    using System.Collections.Generic;
    using Core;
    using UnityEngine;

    public sealed class BauleDef
    {
        public byte Id;
        public string Nome;
        public int Prezzo;
        public bool Aspetti;
        public bool SoloArma;
        public bool Vestiti;
        public bool Monete;
        public string Versione;
    }

    public sealed class PremioBaule
    {
        /// <summary>
        /// The top two bits tag the prize kind and the low 14 bits hold the value, so ids above
        /// 0x3FFF do not survive a round trip through Codice and Da.
        /// </summary>
        const int SegnoVestito = 0x4000;
        const int SegnoMonete = 0x8000;
        const int Valore = 0x3FFF;

        public TipoPremio Tipo;
        public int Id;
        public Rarita Rarita;

        public SkinDef Skin => Tipo == TipoPremio.Aspetto ? SkinCatalogo.Get(Id) : null;
        public VestitoDef Vestito => Tipo == TipoPremio.Vestito ? VestitiCatalogo.Get(Id) : null;
        /// <summary>
        /// For coin prizes Id holds the coin amount, not a catalogue id.
        /// </summary>
        public int Monete => Tipo == TipoPremio.Monete ? Id : 0;

        /// <summary>
        /// Example: a rare coin prize has Id 250, giving 0x8000 | 250 = 33018; a clothing item with
        /// id 7 gives 0x4000 | 7.
        /// </summary>
        public ushort Codice
        {
            get
            {
                switch (Tipo)
                {
                    case TipoPremio.Aspetto: return (ushort)Id;
                    case TipoPremio.Vestito: return (ushort)(SegnoVestito | Id);
                    default: return (ushort)(SegnoMonete | Id);
                }
            }
        }

        public static PremioBaule DiSkin(SkinDef skin) => new PremioBaule
        {
            Tipo = TipoPremio.Aspetto,
            Id = skin.Id,
            Rarita = skin.Rarita,
        };

        public static PremioBaule DiVestito(VestitoDef vestito) => new PremioBaule
        {
            Tipo = TipoPremio.Vestito,
            Id = vestito.Id,
            Rarita = Bauli.RaritaVestito(vestito),
        };

        public static PremioBaule DiMonete(Rarita rarita) => new PremioBaule
        {
            Tipo = TipoPremio.Monete,
            Id = Bauli.MonetePer(rarita),
            Rarita = rarita,
        };

        public static PremioBaule Da(int codice)
        {
            // Zero, negative values and values beyond 16 bits decode to null.
            if (codice <= 0 || codice > 0xFFFF)
            {
                return null;
            }

            int valore = codice & Valore;
            // Coins are checked first: the amount is mapped back to the rarity whose MonetePer
            // matches it, and an unmatched amount yields null.
            if ((codice & SegnoMonete) != 0)
            {
                foreach (Rarita rarita in (Rarita[])Enum.GetValues(typeof(Rarita)))
                {
                    if (Bauli.MonetePer(rarita) == valore)
                    {
                        return DiMonete(rarita);
                    }
                }
                return null;
            }

            if ((codice & SegnoVestito) != 0)
            {
                VestitoDef vestito = VestitiCatalogo.Get(valore);
                return vestito == null ? null : DiVestito(vestito);
            }

            // With neither tag set the value is a skin id; an id missing from its catalogue yields
            // null.
            SkinDef skin = SkinCatalogo.Get(valore);
            return skin == null ? null : DiSkin(skin);
        }
    }

    public sealed class ProbabilitaBaule
    {
        /// <summary>
        /// Per-rarity totals with coins included; MoneteDi holds the coin part of each.
        /// </summary>
        public readonly float[] Rarita = new float[4];
        public readonly float[] MoneteDi = new float[4];

        public float Aspetti;
        public float Vestiti;
        public float Monete;

        /// <summary>
        /// Expected coins per draw: each rarity's coin chance times its amount.
        /// </summary>
        public float MoneteInMedia
        {
            get
            {
                float totale = 0f;
                for (int i = 0; i < 4; i++)
                {
                    totale += MoneteDi[i] * Bauli.MonetePer((Rarita)i);
                }
                return totale;
            }
        }

        /// <summary>
        /// True for the empty result that Calcola returns for a null chest or when nothing is
        /// drawable.
        /// </summary>
        public bool Vuoto => Rarita[0] + Rarita[1] + Rarita[2] + Rarita[3] <= 0f;
    }

    public static class Bauli
    {
        /// <summary>Quota delle estrazioni che danno monete, nei bauli che le prevedono.</summary>
        public const float QuotaMonete = 0.20f;

        /// <summary>
        /// I bauli mostrati nel negozio, nell'ordine in cui appaiono.
        ///
        ///   Id 0 — <c>Sorpresa</c>: aspetti, vestiti e monete.
        ///   Id 1 — <c>ArmaInBaule</c>: solo aspetti dell'arma attiva, senza monete.
        ///   Id 2 — <c>VestitiInBaule</c>: solo vestiti e monete.
        /// </summary>
        public static readonly BauleDef[] Tutti =
        {
            new BauleDef { Id = 0, Nome = Lingua.N("Baule a sorpresa"), Prezzo = 250, Aspetti = true, Vestiti = true, Monete = true, Versione = "sorpresa" },
            new BauleDef { Id = 1, Nome = Lingua.N("Baule dell'arma"), Prezzo = 300, Aspetti = true, SoloArma = true, Versione = "arma" },
            new BauleDef { Id = 2, Nome = Lingua.N("Baule dei vestiti"), Prezzo = 300, Vestiti = true, Monete = true, Versione = "vestiti" },
        };

        /// <summary>
        /// Relies on each chest's Id equalling its index in Tutti; out-of-range ids give null,
        /// which the methods below accept.
        /// </summary>
        public static BauleDef Get(int id) => id >= 0 && id < Tutti.Length ? Tutti[id] : null;

        /// <summary>Le monete date da un premio in monete della rarità indicata.</summary>
        public static int MonetePer(Rarita rarita)
        {
            switch (rarita)
            {
                case Rarita.Comune: return 100;
                case Rarita.Rara: return 250;
                case Rarita.Epica: return 600;
                // Any rarity not listed here, the top one included, gives 2000.
                default: return 2000;
            }
        }

        /// <summary>La rarità di un vestito, ricavata dal prezzo.</summary>
        public static Rarita RaritaVestito(VestitoDef vestito)
        {
            int prezzo = vestito.Prezzo;
            // Example: a price of 300 is over 250 but at most 450, so Rara.
            if (prezzo <= 250) return Rarita.Comune;
            if (prezzo <= 450) return Rarita.Rara;
            if (prezzo <= 650) return Rarita.Epica;
            return Rarita.Leggendaria;
        }

        /// <summary>Gli oggetti che possono uscire da un baule, ancora da possedere.</summary>
        public static List<PremioBaule> Pescabili(
            BauleDef baule, int arma,
            Func<int, bool> haArma, Func<int, bool> haSkin, Func<int, bool> haVestito)
        {
            var premi = new List<PremioBaule>();
            if (baule == null)
            {
                return premi;
            }

            if (baule.Aspetti)
            {
                foreach (var skin in SkinCatalogo.Tutte)
                {
                    // Chests limited to one weapon keep only the skins whose Arma equals the arma
                    // argument.
                    if (baule.SoloArma && skin.Arma != arma)
                    {
                        continue;
                    }
                    // Skins for weapons the player lacks, and skins already owned, are left out.
                    if (!haArma(skin.Arma) || haSkin(skin.Id))
                    {
                        continue;
                    }
                    premi.Add(PremioBaule.DiSkin(skin));
                }
            }

            if (baule.Vestiti)
            {
                foreach (var vestito in VestitiCatalogo.Tutti)
                {
                    // Clothes without a positive price, and clothes already owned, are left out.
                    // Coins never enter this list and come from the coin share instead, so a chest
                    // with nothing left to win gives empty odds and a null draw.
                    if (vestito.Prezzo <= 0 || haVestito(vestito.Id))
                    {
                        continue;
                    }
                    premi.Add(PremioBaule.DiVestito(vestito));
                }
            }

            return premi;
        }

        /// <summary>Le probabilità di ogni rarità e di ogni tipo di premio alla prossima estrazione.</summary>
        public static ProbabilitaBaule Calcola(BauleDef baule, List<PremioBaule> pescabili)
        {
            var p = new ProbabilitaBaule();
            if (baule == null || pescabili.Count == 0)
            {
                return p;
            }

            var oggetti = new int[4];
            var aspetti = new int[4];
            foreach (var premio in pescabili)
            {
                // Counts the drawable prizes per rarity and how many of them are skins.
                oggetti[(int)premio.Rarita]++;
                if (premio.Tipo == TipoPremio.Aspetto)
                {
                    aspetti[(int)premio.Rarita]++;
                }
            }

            float[] pOggetti = PesiOggetti(oggetti);
            float[] pMonete = PesiMonete();
            // The coin share is 0.2 for chests with coins and 0 otherwise.
            p.Monete = QuotaDi(baule);

            for (int i = 0; i < 4; i++)
            {
                p.MoneteDi[i] = p.Monete * pMonete[i];
                // This is the item share of this rarity, which Aspetti and Vestiti split in
                // proportion to the counts. Example: only commons present, three skins and one
                // clothing item, coin share 0.2. pOggetti[0] is 1, so Aspetti gets 0.8 * 3 / 4 =
                // 0.6 and Vestiti gets 0.2.
                float nelRaro = (1f - p.Monete) * pOggetti[i];
                p.Rarita[i] = nelRaro + p.MoneteDi[i];

                if (oggetti[i] != 0)
                {
                    p.Aspetti += nelRaro * aspetti[i] / oggetti[i];
                    p.Vestiti += nelRaro * (oggetti[i] - aspetti[i]) / oggetti[i];
                }
            }

            return p;
        }

        /// <summary>Solo le rarità presenti fra i pescabili ricevono un peso, poi normalizzato.</summary>
        static float[] PesiOggetti(int[] oggetti)
        {
            var pesi = new float[4];
            float totale = 0f;
            for (int i = 0; i < 4; i++)
            {
                if (oggetti[i] > 0)
                {
                    pesi[i] = SkinCatalogo.Peso((Rarita)i);
                    totale += pesi[i];
                }
            }
            // If no present rarity has a positive weight, the zero weights are returned unchanged.
            for (int i = 0; i < 4 && totale > 0f; i++)
            {
                pesi[i] /= totale;
            }
            return pesi;
        }

        /// <summary>Le monete possono uscire in ogni rarità.</summary>
        static float[] PesiMonete()
        {
            // Every rarity counts as present, so coin odds follow the catalogue weights across all
            // four.
            return PesiOggetti(new[] { 1, 1, 1, 1 });
        }

        /// <summary>
        /// Picks a rarity by cumulative weight, skipping zero weights. Example: with weights 0.5,
        /// 0, 0.3, 0.2 and caso 0.6, the total passes 0.5 at index 0 and stops at index 2 with 0.8.
        /// If caso is never below the running total, the last rarity with positive weight is kept;
        /// with all weights zero the result is Comune.
        /// </summary>
        static Rarita Scegli(float[] pesi, double caso)
        {
            var estratta = Rarita.Comune;
            double scalato = 0d;
            for (int i = 0; i < 4; i++)
            {
                if (pesi[i] <= 0f)
                {
                    continue;
                }
                estratta = (Rarita)i;
                scalato += pesi[i];
                if (caso < scalato)
                {
                    break;
                }
            }
            return estratta;
        }

        public static PremioBaule Estrai(BauleDef baule, List<PremioBaule> pescabili, double caso1, double caso2, double caso3)
        {
            if (baule == null || pescabili.Count == 0)
            {
                return null;
            }

            // caso2 decides coins versus item against the coin share; caso1 then picks the rarity
            // in either branch.
            if (caso2 < QuotaDi(baule))
            {
                return PremioBaule.DiMonete(Scegli(PesiMonete(), caso1));
            }

            var oggetti = new int[4];
            foreach (var premio in pescabili)
            {
                oggetti[(int)premio.Rarita]++;
            }

            // Only rarities that have drawable prizes get weight, so a rarity chosen by positive
            // weight has at least one candidate.
            var rarita = Scegli(PesiOggetti(oggetti), caso1);
            var candidati = pescabili.FindAll(p => p.Rarita == rarita);
            // caso3 picks within the rarity, and Math.Min keeps a caso3 of 1 inside the list.
            return candidati[Math.Min(candidati.Count - 1, (int)(caso3 * candidati.Count))];
        }

        static float QuotaDi(BauleDef baule)
        {
            // With a zero share, caso2 < share never holds for a non-negative caso2, so such
            // chests never give coins.
            return baule.Monete ? QuotaMonete : 0f;
        }
    }
}
