using System;
using System.Collections.Generic;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Una delle mappe: il suo posto nel pannello delle regole, il nome e se è grande.
    /// </summary>
    public class MappaInfo : MonoBehaviour
    {
        private static readonly List<MappaInfo> loaded = new List<MappaInfo>();

        [Tooltip("Posizione nel pannello delle regole (0 = prima).")]
        [SerializeField] private int index;

        [SerializeField] private string displayName = "Mappa";

        [Tooltip("Mappa grande (tanto da perquisire): con \"Cacciatori: Auto\" ne servono di più.")]
        [SerializeField] private bool grande;

        /// <summary>Le mappe in gioco, per l'ordine del pannello.</summary>
        public static IReadOnlyList<MappaInfo> All => loaded;

        /// <summary>La mappa con quel numero (null se non c'è nella scena).</summary>
        public static MappaInfo Trova(int indice)
        {
            foreach (MappaInfo mappa in loaded)
                if (mappa.index == indice)
                    return mappa;
            return null;
        }

        public int Index => index;
        public string DisplayName => displayName;
        public bool Grande => grande;

        private Bounds? limiti;

        /// <summary>Il volume della mappa: tutti i collider solidi della sua scena, calcolato una volta.</summary>
        public Bounds Limiti => limiti ?? (limiti = CalcolaLimiti()).Value;

        private Bounds CalcolaLimiti()
        {
            // Starts as a 1-unit box at the object's position, so a scene with no solid colliders
            // still gives a non-empty volume.
            Bounds area = new Bounds(transform.position, Vector3.one);
            foreach (GameObject radice in gameObject.scene.GetRootGameObjects())
                foreach (Collider collider in radice.GetComponentsInChildren<Collider>())
                    if (collider.enabled && !collider.isTrigger)
                        area.Encapsulate(collider.bounds);
            return area;
        }

        private void OnEnable()
        {
            if (!loaded.Contains(this))
                loaded.Add(this);
            // Sorting on every enable keeps All in index order whatever order scenes load in.
            loaded.Sort((a, b) => a.index.CompareTo(b.index));
        }

        private void OnDisable() => loaded.Remove(this);
    }
}
