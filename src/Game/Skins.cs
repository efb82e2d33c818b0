using PaintHide.Core;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// S7-5: skin delle armi. Dieci finiture (sei comuni, tre rare, una leggendaria) che cambiano
    /// l'aspetto della doppietta, del XL-101 e del Laser P90 di entrambe le fazioni: la vernice del
    /// Cacciatore, le chiazze del Maiolino del Nascosto, percorse dalla sua pulsazione.
    ///
    /// Viste i semi e le ricompense hanno lo stesso meccanismo, che sta qui:
    ///   - SkinCatalogo: elenco fisso dell'intero pool. Le ricompense lo usano (una dà una skin che
    ///     non c'è più, riconosciute per l'id); le casse lo richiamano: hanno preso una forma loro
    ///     e non avevano un catalogo a cui attaccarsi.
    ///   - Ricompense.Aperte: le skin tenute per ognuna delle 30 ricompense, per squadra e in avanti.
    ///   - ParseAperte/SerializzaAperte: formato del dominio, lo stesso per il salvataggio e per la RPC.
    /// </summary>
    public enum Rarita { Comune, Rara, Leggendaria }
    public enum Motivo { Pieno, Righe, Chiazze }

    public sealed class FinituraDef
    {
        public string Nome;
        public Rarita Rarita;
        public Color Colore1;
        public Color Colore2 = Color.white;
        public Motivo Motivo;
        public float Metallo;
        public float Copertura = 0.85f;
        public float Fitto = 14f;
        public float Bagliore;
        public bool Pulsa;
        public float Scorri;
        public bool Arcobaleno;
    }

    public sealed class SkinDef
    {
        public int Id;
        public int Arma;
        public FinituraDef Finitura;
        /// <summary>
        /// Name and rarity are read through Finitura, which must therefore be set before they are
        /// used.
        /// </summary>
        public string Nome => Finitura.Nome;
        public Rarita Rarita => Finitura.Rarita;
        /// <summary>
        /// The price comes from the rarity alone, so every skin of the same rarity costs the same.
        /// </summary>
        public int Prezzo => SkinCatalogo.Prezzo(Rarita);
    }
}
