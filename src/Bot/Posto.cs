using UnityEngine;

namespace PaintHide.Bot
{
    /// <summary>
    /// Un luogo su cui il bot può mettersi, con ciò che serve a sceglierlo.
    /// </summary>
    public struct Posto
    {
        /// <summary>In che nodo sta.</summary>
        public int Nodo;
        /// <summary>
        /// For a wall spot, only the y of this position is used in the preview, where it sets the
        /// foot height.
        /// </summary>
        public Vector3 Posizione;

        /// <summary>Su quale superficie va messo il bot.</summary>
        public TipoPosto Tipo;

        /// <summary>Punto sulla faccia del muro.</summary>
        public Vector3 PuntoMuro;

        /// <summary>Verso in cui guarda la faccia del muro.</summary>
        public Vector3 NormaleMuro;

        /// <summary>Colore della faccia del muro.</summary>
        public InfoColore ColoreMuro;

        /// <summary>Colore del pavimento, per un posto di tipo <see cref="TipoPosto.Sotto"/>.</summary>
        public InfoColore ColorePavimento;

        /// <summary>Quanto si può salire da questa posizione.</summary>
        public float Salita;

        /// <summary>Punteggio stimato in anteprima; per un posto a terra resta a <see langword="null"/>.</summary>
        public float? Assaggio;

        public float Punteggio;

        public float Esposizione;

        public float Strada;

        /// <summary>Il colore del pavimento per un posto a terra, altrimenti quello del muro.</summary>
        public InfoColore ColorePrincipale
        {
            // A floor spot takes the floor colour, and every other type takes the wall colour.
            get { return Tipo == TipoPosto.Sotto ? ColorePavimento : ColoreMuro; }
        }
    }
}
