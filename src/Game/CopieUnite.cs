using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PaintHide.Game
{
    /// <summary>
    /// Unisce le copie della stessa forma in una mesh sola per gruppo.
    /// Niente oggetto per copia: un gruppo di N copie è 1 DrawCall invece di N.
    /// Gli oggetti creati non vengono salvati e si rifanno a ogni accensione.
    /// </summary>
    [ExecuteAlways]
    public class CopieUnite : MonoBehaviour
    {
        /// <summary>Un gruppo di copie tutte uguali (stessa forma e materiale).</summary>
        [System.Serializable] public class Pezzo
        {
            public string nome;
            public Mesh forma;
            public Material materiale;
            [Tooltip("Dove va ogni copia (rispetto a questo oggetto).")]
            public Matrix4x4[] copie;

            // Per ogni copia serve anche il suo urto: senza, si passa attraverso ciò
            // che si vede. Il gruppo ha una forma d'urto sola e viene usata per tutte le
            // copie.
            [Tooltip("Forma d'urto di una copia (vuota = una scatola grande quanto urtoMisure).")]
            public Mesh formaUrto;
            public Vector3 urtoCentro;
            [Tooltip("Misure della scatola d'urto di una copia (zero = niente urto).")]
            public Vector3 urtoMisure;
            public bool ombre = true;
        }

        [SerializeField] Pezzo[] pezzi = System.Array.Empty<Pezzo>();
        static Mesh cubo;
        readonly List<GameObject> fatti = new List<GameObject>();

        public Pezzo[] Pezzi => pezzi;

        public void Imposta(Pezzo[] nuovi)
        {
            // A null array counts as an empty one, so Ricostruisci only removes what was there.
            pezzi = nuovi ?? System.Array.Empty<Pezzo>();
            Ricostruisci();
        }

        void OnEnable() => Ricostruisci();

        void OnDisable() => Pulisci();

        /// <summary>
        /// Da chiamare quando i dati dei gruppi cambiano: niente si aggiorna da solo.
        /// </summary>
        public void Ricostruisci()
        {
            Pulisci();
            foreach (Pezzo pz in pezzi)
            {
                // Groups with no shape or no copies produce nothing, and no object is created for
                // them.
                if (pz == null || pz.forma == null || pz.copie == null || pz.copie.Length == 0) continue;

                var oggetto = new GameObject(pz.nome)
                {
                    // Niente nel salvataggio: si rifà a ogni accensione.
                    hideFlags = HideFlags.DontSave,
                    layer = gameObject.layer,
                };
                // worldPositionStays is false, so the new object sits at identity under this one
                // and the copy matrices stay relative to this object as documented.
                oggetto.transform.SetParent(transform, false);

                // Una mesh unica: tutte le copie hanno la stessa forma e lo stesso materiale.
                Mesh unita = Unisci(pz.forma, pz.copie, Matrix4x4.identity, pz.nome);
                var filtro = oggetto.AddComponent<MeshFilter>();
                filtro.sharedMesh = unita;

                var disegno = oggetto.AddComponent<MeshRenderer>();
                disegno.sharedMaterial = pz.materiale;
                disegno.shadowCastingMode = pz.ombre ? ShadowCastingMode.On : ShadowCastingMode.Off;

                // Niente Rigidbody qui: gli urti non muovono niente.
                Mesh urto = null;
                if (pz.formaUrto != null)
                {
                    // Una forma d'urto ripetuta per tutte le copie del gruppo.
                    urto = Unisci(pz.formaUrto, pz.copie, Matrix4x4.identity, pz.nome + " (urti)");
                }
                else if (pz.urtoMisure != Vector3.zero)
                {
                    // With no collision mesh, a non-zero urtoMisure builds a box from the shared
                    // unit cube. A zero size means no collider at all.
                    urto = Unisci(Cubo(), pz.copie, Matrix4x4.TRS(pz.urtoCentro, Quaternion.identity, pz.urtoMisure),
                                  pz.nome + " (urti)");
                }
                if (urto != null)
                {
                    var impatto = oggetto.AddComponent<MeshCollider>();
                    impatto.sharedMesh = urto;
                }

                fatti.Add(oggetto);
            }
        }

        void Pulisci()
        {
            foreach (GameObject oggetto in fatti)
            {
                if (oggetto == null) continue;
                // The meshes were made here, not shared assets, so they are destroyed explicitly
                // before their owner. Destroying the object alone would leave them behind.
                foreach (MeshFilter f in oggetto.GetComponentsInChildren<MeshFilter>()) Distruggi(f.sharedMesh);
                foreach (MeshCollider c in oggetto.GetComponentsInChildren<MeshCollider>()) Distruggi(c.sharedMesh);
                Distruggi(oggetto);
            }
            fatti.Clear();

            // Anche i figli non salvati rimasti da una costruzione precedente.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                // The loop walks backwards because DestroyImmediate in edit mode removes the child
                // at once and would shift later indices. Only DontSave children are removed, so
                // children added by hand survive.
                GameObject residuo = transform.GetChild(i).gameObject;
                if ((residuo.hideFlags & HideFlags.DontSave) != 0) Distruggi(residuo);
            }
        }

        /// <summary>
        /// The component runs in edit mode too, where Destroy is not allowed. There it must be
        /// DestroyImmediate.
        /// </summary>
        static void Distruggi(Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }

        /// <summary>
        /// Transforms are composed as copie[i] * dentro, so `dentro` acts first in the copy's own
        /// space, then the copy's placement. With urtoCentro (0, 0.5, 0) and urtoMisure (2, 1, 2),
        /// the unit cube becomes 2×1×2, is raised by 0.5, and only then moved to where the copy is.
        /// </summary>
        static Mesh Unisci(Mesh forma, Matrix4x4[] copie, Matrix4x4 dentro, string nome)
        {
            var combinazioni = new CombineInstance[copie.Length];
            for (int i = 0; i < copie.Length; i++)
            {
                // Prima lo spostamento dentro la copia, poi quello della copia.
                combinazioni[i] = new CombineInstance { mesh = forma, transform = copie[i] * dentro };
            }
            // DontSave, like the objects, so rebuilt meshes are never written into the scene.
            var unita = new Mesh { name = nome, hideFlags = HideFlags.DontSave };
            // Il limite è 65535 vertici per mesh con indici a 16 bit: con tante copie
            // e forme di molti vertici si supera facilmente.
            if ((long)forma.vertexCount * copie.Length > 65000) unita.indexFormat = IndexFormat.UInt32;
            // The threshold sits a little under the 65535-vertex limit. For example, a 500-vertex
            // shape with 131 copies gives 65500, which switches to 32-bit indices.
            unita.CombineMeshes(combinazioni);
            unita.RecalculateBounds();
            return unita;
        }

        /// <summary>
        /// Scatola unitaria (da -0,5 a 0,5), per dare a un gruppo la forma d'urto
        /// delle sue copie quando non ne ha una propria.
        /// </summary>
        static Mesh Cubo()
        {
            // One cube is shared by every group and instance, and it is never destroyed by
            // Pulisci, which only frees meshes found on the built objects.
            if (cubo != null) return cubo;
            var v = new Vector3[8];
            // Bits 0, 1 and 2 of i pick x, y and z. For example, i = 5 gives (0.5, -0.5, 0.5).
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            // Le facce rivolte fuori.
            var t = new int[]
            {
                0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4,
                2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5
            };
            return cubo = new Mesh
            {
                name = "Cubo (urti)",
                vertices = v, triangles = t,
                hideFlags = HideFlags.DontSave,
            };
        }
    }
}
