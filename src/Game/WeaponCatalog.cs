/*
 * Holds every weapon in the game as one fixed array of WeaponDef entries, built once when the
 * class is first used and shared by all callers. Each entry's Id equals its position in the array,
 * and Get and Exists depend on that, since they index by position and never search by Id. Get
 * never fails: any id outside the array falls back to the first weapon, so callers that need to
 * tell a real id from a fallback must ask Exists first. All player-facing texts (name, pros, cons,
 * special) go through Lingua.N.
 */
using UnityEngine;
using PaintHide.Core;

namespace PaintHide.Game
{
    /// <summary>
    /// Static and stateless apart from the array, so it can be read from anywhere without setup or
    /// call order; nothing here checks prices, unlocks or ownership.
    /// </summary>
    public static class WeaponCatalog
    {
        /// <summary>
        /// The array is readonly only as a reference, so its entries can still be replaced or
        /// changed. Entries must stay in Id order with no gaps from 0 to 13, because Get(id)
        /// returns All[id]; inserting a weapon in the middle would shift every later id. The Pros
        /// and Cons texts repeat the numbers set beside them (for example "30 m" with Range = 30f,
        /// "8 pallini" with Pellets = 8, "1,4 m" with RaggioArea = 1.4f, "12 cm" with Spessore =
        /// 0.12f), so changing a value means changing the matching text too. Prices do not follow
        /// array order: Idrante (1000) comes after Granata (1300), and Palloncino (700) after
        /// Fionda (1200). Fields left out of an entry keep whatever default WeaponDef gives them.
        /// </summary>
        public static readonly WeaponDef[] All = new WeaponDef[]
        {
            new WeaponDef {
                // Entry 0 matters more than the others: it costs nothing and is what Get returns
                // for any unknown id, so it has to stay at index 0 and stay a usable weapon.
                Id = 0, Name = Lingua.N("Lattina"), Price = 0,
                Pros = Lingua.N("Preciso a ogni distanza"),
                Cons = Lingua.N("Nessun vantaggio speciale"),
                Cooldown = 1.5f, Range = 200f,
                // Tint/model lasciati ai valori predefiniti → resta l'arma originale.
            },
            new WeaponDef {
                Id = 1, Name = Lingua.N("Spruzzino"), Price = 200,
                Pros = Lingua.N("Spara quasi il doppio più spesso"),
                Cons = Lingua.N("Arriva solo a 30 m ed è un po' impreciso"),
                Cooldown = 0.8f, Range = 30f, SpreadDeg = 1.2f,
                Tint = new Color(0.55f, 0.85f, 1f), ModelScale = 0.72f,
                ModelResource = "Armi/1", SplatSize = 0.30f,
            },
            new WeaponDef {
                Id = 2, Name = Lingua.N("Raffica"), Price = 300,
                Pros = Lingua.N("Tre colpi insieme: basta che uno prenda"),
                Cons = Lingua.N("Ricarica lunga, arriva a 35 m"),
                Cooldown = 2.6f, Range = 35f, Pellets = 3, SpreadDeg = 1.5f, PelletDelay = 0.08f,
                Tint = new Color(1f, 0.82f, 0.35f), ModelScale = 0.9f,
                ModelResource = "Armi/2", SplatSize = 0.28f,
            },
            new WeaponDef {
                Id = 3, Name = Lingua.N("Secchiata"), Price = 350,
                Pros = Lingua.N("Rosa di 8 pallini: da vicino non sbagli"),
                Cons = Lingua.N("Lenta e inutile oltre 14 m"),
                Cooldown = 2.4f, Range = 14f, Pellets = 8, SpreadDeg = 5f,
                Tint = new Color(0.55f, 1f, 0.55f), ModelScale = 1.1f,
                ModelResource = "Armi/3", SplatSize = 0.22f,
            },
            new WeaponDef {
                Id = 4, Name = Lingua.N("Rullo"), Price = 500,
                Pros = Lingua.N("Palla di vernice: prende anche chi è di lato"),
                Cons = Lingua.N("Un colpo a vuoto costa 2 munizioni"),
                Cooldown = 2.0f, Range = 45f, HitRadius = 0.30f, MissCost = 2,
                Tint = new Color(1f, 0.55f, 0.85f), ModelScale = 1.0f,
                ModelResource = "Armi/4", SplatSize = 0.6f,
            },
            new WeaponDef {
                Id = 5, Name = Lingua.N("Pennellone"), Price = 650,
                Pros = Lingua.N("Mirino (clic destro) e 300 m di gittata"),
                Cons = Lingua.N("Spara molto lentamente"),
                Cooldown = 3.2f, Range = 300f, ZoomFov = 22f,
                Tint = new Color(0.78f, 0.68f, 1f), ModelScale = 1.25f,
                ModelResource = "Armi/5", SplatSize = 0.4f,
            },
            new WeaponDef {
                Id = 6, Name = Lingua.N("Ventaglio"), Price = 800,
                Pros = Lingua.N("Cinque colpi in fila orizzontale: copri un muro intero"),
                Cons = Lingua.N("Arriva solo a 20 m"),
                Speciale = Lingua.N("Spara a ventaglio, da sinistra a destra"),
                Cooldown = 2.2f, Range = 20f, Pellets = 5, SpreadDeg = 14f, Ventaglio = true,
                Tint = new Color(1f, 0.6f, 0.25f), ModelScale = 1.05f,
                ModelResource = "Armi/6", SplatSize = 0.3f,
            },
            new WeaponDef {
                Id = 7, Name = Lingua.N("Rimbalzo"), Price = 900,
                Pros = Lingua.N("Il colpo rimbalza due volte sui muri: prendi chi è dietro l'angolo"),
                Cons = Lingua.N("45 m di strada in tutto, ogni rimbalzo ne consuma"),
                Speciale = Lingua.N("Rimbalza sui muri (2 volte)"),
                Cooldown = 1.8f, Range = 45f, Rimbalzi = 2,
                Tint = new Color(0.4f, 1f, 0.85f), ModelScale = 0.9f,
                ModelResource = "Armi/7", SplatSize = 0.32f,
            },
            new WeaponDef {
                Id = 8, Name = Lingua.N("Perforante"), Price = 1100,
                Pros = Lingua.N("Passa attraverso una cosa sottile: tende, tavoli, ante"),
                Cons = Lingua.N("Lenta, e i muri veri la fermano"),
                Speciale = Lingua.N("Attraversa una cosa sottile (fino a 12 cm)"),
                Cooldown = 2.6f, Range = 60f, Spessore = 0.12f,
                Tint = new Color(0.75f, 0.75f, 0.8f), ModelScale = 1.1f,
                ModelResource = "Armi/8", SplatSize = 0.3f,
            },
            new WeaponDef {
                Id = 9, Name = Lingua.N("Granata"), Price = 1300,
                Pros = Lingua.N("Lancio ad arco: dove cade prende tutti nel raggio di 1,4 m"),
                Cons = Lingua.N("Lenta, si vede arrivare, un lancio a vuoto costa 2 munizioni"),
                Speciale = Lingua.N("Vola ad arco e colpisce un'area"),
                Tipo = TipoColpo.Proiettile, Cooldown = 3.2f, Range = 60f,
                Velocita = 16f, Gravita = 9.8f, RaggioArea = 1.4f, MissCost = 2,
                Tint = new Color(0.55f, 0.8f, 0.3f), ModelScale = 1.15f,
                ModelResource = "Armi/9", SplatSize = 1.1f,
            },
            new WeaponDef {
                Id = 10, Name = Lingua.N("Idrante"), Price = 1000,
                Pros = Lingua.N("Getto continuo finché tieni premuto"),
                Cons = Lingua.N("Arriva a 10 m e il serbatoio si svuota"),
                Speciale = Lingua.N("Tieni premuto: getto continuo"),
                Modo = ModoSparo.Tieni, Cooldown = 0.12f, Range = 10f, SpreadDeg = 1.5f,
                HitRadius = 0.12f, Serbatoio = 2.5f, CostoFrazione = 0.12f,
                Tint = new Color(0.3f, 0.6f, 1f), ModelScale = 1.05f,
                ModelResource = "Armi/10", SplatSize = 0.22f,
            },
            new WeaponDef {
                Id = 11, Name = Lingua.N("Fionda"), Price = 1200,
                Pros = Lingua.N("Carica il colpo: a carica piena arriva a 120 m con una palla larga"),
                Cons = Lingua.N("Senza carica arriva solo a 15 m"),
                Speciale = Lingua.N("Tieni premuto per caricare, lascia per tirare"),
                Modo = ModoSparo.Carica, Cooldown = 1.0f, Range = 120f,
                GittataMinima = 15f, TempoCarica = 1.2f, RaggioCarico = 0.25f,
                Tint = new Color(0.85f, 0.65f, 0.4f), ModelScale = 0.8f,
                ModelResource = "Armi/11", SplatSize = 0.45f,
            },
            new WeaponDef {
                Id = 12, Name = Lingua.N("Palloncino"), Price = 700,
                Pros = Lingua.N("Palloncino di vernice: scoppia e prende chi è vicino"),
                Cons = Lingua.N("Lento e un po' cadente: chi lo vede può scappare"),
                Speciale = Lingua.N("Vola piano e scoppia: colpisce un'area piccola"),
                Tipo = TipoColpo.Proiettile, Cooldown = 1.6f, Range = 40f,
                Velocita = 22f, Gravita = 4f, RaggioArea = 0.6f,
                Tint = new Color(1f, 0.4f, 0.4f), ModelScale = 0.95f,
                ModelResource = "Armi/12", SplatSize = 0.7f,
            },
            new WeaponDef {
                Id = 13, Name = Lingua.N("Mitraglietta"), Price = 1500,
                Pros = Lingua.N("Tieni premuto: spara da sola, tanti colpi piccoli"),
                Cons = Lingua.N("Sparando si apre la mira; 25 m"),
                Speciale = Lingua.N("Tieni premuto: raffica continua"),
                Modo = ModoSparo.Tieni, Cooldown = 0.18f, Range = 25f, SpreadDeg = 0.5f,
                DispersioneInPiu = 0.6f, DispersioneMassima = 4.5f, CostoFrazione = 0.25f,
                Tint = new Color(0.95f, 0.85f, 0.2f), ModelScale = 0.95f,
                ModelResource = "Armi/13", SplatSize = 0.2f,
            },
        };

        /// <summary>
        /// Looks up a weapon by id with a bounds check instead of throwing, so a stale or corrupted
        /// id read from elsewhere still yields a weapon.
        /// </summary>
        public static WeaponDef Get(int id)
        {
            // With 14 entries, valid ids are 0 to 13. Get(-1) and Get(14) both return All[0], the
            // Lattina, so a bad id quietly becomes the free starting weapon instead of raising an
            // error.
            if (id < 0 || id >= All.Length) return All[0];
            // Reaching this line means 0 ≤ id < All.Length, so the index is always in range, and
            // it returns the entry whose Id equals id only while array order and Ids stay matched.
            return All[id];
        }

        /// <summary>
        /// Uses the same bounds as Get but reports them. For example, Exists(14) is false while
        /// Get(14) still returns the Lattina, so this is the check to use before trusting an id.
        /// </summary>
        public static bool Exists(int id) => id >= 0 && id < All.Length;
    }
}
