using UnityEngine;

namespace PaintHide.Player
{
    /// <summary>
    /// Un pezzo da vestito: una versione per tipo di corpo, attaccata a un
    /// osso o alla pelle, con le maschere della pelle che copre.
    /// </summary>
    public class PezzoVestito : MonoBehaviour
    {
        [Tooltip("Segue la pelle (SkinnedMeshRenderer con le ossa del corpo) invece di stare rigido su un osso.")]
        public bool pelle;
        [Tooltip("Una versione per tipo di corpo, nell'ordine di BodyShape.Names.")]
        public GameObject[] versioni;
        public MannequinBone osso = MannequinBone.Head;
        /// <summary>
        /// Indexed by body type like versioni; a missing entry means no skin is hidden.
        /// </summary>
        [Tooltip("Vestiti di Blender: per ogni tipo di corpo la maschera della pelle coperta (UV della pittura, 1 = non si disegna: shader PaintedCharacter, _NascondiTex). Vuoto = niente.")]
        public Texture2D[] nascondi;
    }
}
