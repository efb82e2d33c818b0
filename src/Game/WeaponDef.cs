using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// La definizione di un'arma: prezzo, tempi, gittata, modello e comportamento del colpo.
    /// </summary>
    public sealed class WeaponDef
    {
        public byte Id;
        public string Name;
        public string Pros;
        public string Cons;
        public int Price;
        public float Cooldown;
        /// <summary>
        /// The default cost per miss is 1.
        /// </summary>
        public int MissCost = 1;

        public float Range;
        public float SpreadDeg;
        public float HitRadius;

        public string ModelResource;
        public Color Tint = Color.white;
        public float ModelScale = 1f;
        public float ZoomFov;
        public float SplatSize = 0.35f;

        public TipoColpo Tipo;
        /// <summary>
        /// Six or more pellets without Ventaglio form a star with one pellet in the centre, as in
        /// PelletDelay's counterpart PelletDirection.
        /// </summary>
        public int Pellets = 1;
        public float PelletDelay;    // fra i pellet
        public ModoSparo Modo;

        public string Speciale;

        public bool Ventaglio;
        public int Rimbalzi;
        /// <summary>
        /// Any value above zero allows one wall crossing, for walls up to this thickness.
        /// </summary>
        public float Spessore;       // muri da attraversare prima di fermarsi
        public float Velocita;
        public float Gravita;
        public float RaggioArea;
        public float Serbatoio;
        public float TempoCarica;
        /// <summary>
        /// This is used only when Modo is Carica.
        /// </summary>
        public float GittataMinima;  // dove cade uno scatto senza carica
        public float RaggioCarico;
        public float DispersioneInPiu;
        public float DispersioneMassima;
        public float CostoFrazione;
    }
}
