using System;
using PaintHide.Core;
using UnityEngine;

namespace PaintHide.Player
{
    /// <summary>
    /// Una delle forme del corpo, come file: la mesh col suo scheletro, i
    /// punti delle articolazioni e il posto della mano, del fucile e degli
    /// occhi. L'ordine delle ossa, e le ossa di aiuto che seguono gomiti e
    /// ginocchia, sono comuni a tutte le forme.
    /// </summary>
    public class BodyShape : ScriptableObject
    {
        /// <summary>Numero di forme: la 0 Normale, la 1 Paffuto, la 2 Cubo (a blocchi).</summary>
        public const int Count = 3;

        /// <summary>Il mezzo angolo di piega oltre il quale la correzione non cresce più.</summary>
        const float MaxHalfBend = 45f;

        /// <summary>Quanto l'osso di aiuto si accorcia lungo il braccio o la gamba mentre piega.</summary>
        const float AxialSquash = 2f;

        /// <summary>
        /// Le ossa portanti, nell'ordine di MannequinBone, e in coda un osso
        /// di aiuto per ogni articolazione che piega (gomito, ginocchio) —
        /// vedi <see cref="HelperDriven"/>.
        /// </summary>
        public static int BoneCount => MainBoneCount + HelperDriven.Length;

        /// <summary>Ossa portanti del corpo (testa, busto, bacino e gli arti);
        /// le ossa di aiuto arrivano in coda.</summary>
        public const int MainBoneCount = 12;

        /// <summary>L'indice nella Skeleton di questo modello dell'osso di aiuto
        /// che segue <paramref name="driven"/> (gomito o ginocchio), e -1 se
        /// quell'osso non ha aiuto.</summary>
        public static int HelperFor(MannequinBone driven)
        {
            // HelperDriven order decides the slot: helper i sits at MainBoneCount + i, so
            // LowerArmL gives 12 and LowerLegR gives 15; a bone not in the list gives -1.
            int i = Array.IndexOf(HelperDriven, driven);
            return i < 0 ? -1 : MainBoneCount + i;
        }

        /// <summary>Mette gli snodi di aiuto sulle articolazioni: ogni snodo
        /// sta dov'è il gomito o il ginocchio e ne prende metà della rotazione;
        /// se la forma ha un raggio per quell'articolazione, lo snodo si sposta
        /// verso l'esterno della piega e si allarga, così la mesh piegata non
        /// si stringe.</summary>
        public static void UpdateHelpers(Transform[] mainBones, Transform[] helpers, BodyShape shape = null)
        {
            if (helpers == null) return;
            // Stops at the shorter of the two arrays, so a short helpers array just leaves the
            // later joints uncorrected instead of throwing.
            for (int i = 0; i < helpers.Length && i < HelperDriven.Length; i++)
            {
                Transform h = helpers[i];
                // A missing helper is skipped, but mainBones must hold every driven index up to
                // 11, because it is read without a length check.
                if (h == null) continue;
                Transform b = mainBones[(int)HelperDriven[i]];
                // The helper takes half the driven bone's rotation, so skin weighted to it splits
                // the bend: a 90 degree elbow turns the helper 45 degrees.
                Quaternion half = Quaternion.Slerp(Quaternion.identity, b.localRotation, 0.5f);
                h.localRotation = half;
                bool elbow = HelperDriven[i] == MannequinBone.LowerArmL || HelperDriven[i] == MannequinBone.LowerArmR;
                float radius = shape == null ? 0f : elbow ? shape.elbowRadius : shape.kneeRadius;
                // Without a radius or a clear bend the helper sits on the joint at unit scale.
                // This reset matters, because the values from an earlier bent frame would
                // otherwise stay.
                if (radius <= 0f || !Bend(b.localRotation, out float angle, out Vector3 inner))
                {
                    h.localPosition = b.localPosition;
                    h.localScale = Vector3.one;
                }
                else
                {
                    // The half angle is capped at MaxHalfBend, so past a 90 degree bend the push
                    // and squash stop growing: cos(45) is about 0.707.
                    float cos = Mathf.Cos(Mathf.Min(angle * 0.5f, MaxHalfBend) * Mathf.Deg2Rad);
                    // push is half the secant excess. At a 90 degree bend it is (1/0.707 - 1) *
                    // 0.5, about 0.207; at zero bend it is 0.
                    float push = (1f / cos - 1f) * 0.5f;
                    // The offset is turned by the half rotation, so it follows the helper's own
                    // frame and scales with the limb radius: a radius of 0.1 gives about 0.021 at
                    // 90 degrees.
                    h.localPosition = b.localPosition + half * (inner * (radius * push));
                    // X and Z widen only along the bend direction, by the square of its component.
                    // Y shrinks by AxialSquash * (1 - cos), about 0.586 at the cap, so Y scale is
                    // about 0.414.
                    h.localScale = new Vector3(1f + push * inner.x * inner.x, 1f - AxialSquash * (1f - cos), 1f + push * inner.z * inner.z);
                }
            }
        }

        /// <summary>La piega di una rotazione, senza la torsione attorno all'asse
        /// dell'osso (Y): l'angolo e la direzione orizzontale verso cui piega.
        /// <c>false</c> se la piega è trascurabile.</summary>
        static bool Bend(Quaternion rotation, out float angle, out Vector3 inner)
        {
            inner = Vector3.zero;
            // Twist around Y is taken out by keeping only the y and w parts, normalised. When both
            // are near zero (a half-turn swing) the twist counts as none, which avoids dividing by
            // zero.
            float len = Mathf.Sqrt(rotation.y * rotation.y + rotation.w * rotation.w);
            Quaternion twist = len < 1e-5f ? Quaternion.identity : new Quaternion(0f, rotation.y / len, 0f, rotation.w / len);
            Quaternion swing = rotation * Quaternion.Inverse(twist);
            // ToAngleAxis returns angles in 0..360, so anything over 180 is folded to the short
            // way with the axis flipped, keeping angle in 0..180.
            swing.ToAngleAxis(out angle, out Vector3 axis);
            if (angle > 180f)
            {
                angle = 360f - angle;
                axis = -axis;
            }
            // Bends under one degree, or an axis that came out NaN, count as no bend.
            if (angle < 1f || float.IsNaN(axis.x)) return false;
            // The bend direction is across the swing axis and the bone's down direction, flattened
            // to the horizontal plane. If it nearly vanishes (magnitude under 0.1), the bend is
            // treated as none.
            inner = Vector3.Cross(axis, Vector3.down);
            inner.y = 0f;
            if (inner.sqrMagnitude < 0.01f) return false;
            inner.Normalize();
            return true;
        }

        /// <summary>Il nome di una forma, da mostrare.</summary>
        public static string NameOf(int type) =>
            type >= 0 && type < Names.Length ? Names[type] : Names[0];

        /// <summary>I tipi di corpo: nell'ordine in cui stanno in <see cref="BodyLibrary"/>.</summary>
        public static readonly string[] Names = { Lingua.N("Normale"), Lingua.N("Paffuto"), Lingua.N("Cubo") };

        /// <summary>La mesh col suo scheletro: dove si dipinge (UV2), e UV3 la
        /// posizione del vertice in posa base.</summary>
        [Tooltip("La mesh con lo scheletro (UV2 per la pittura, UV3 = posizione in posa base).")]
        public Mesh mesh;

        /// <summary>Dove stanno le articolazioni in posa base, nell'ordine di
        /// <see cref="MannequinBone"/> (le ossa di aiuto stanno in quella che seguono).</summary>
        [Tooltip("Dove stanno le articolazioni in posa base, nell'ordine di MannequinBone (le ossa di aiuto stanno in quella che seguono).")]
        public Vector3[] joints;

        /// <summary>Raggio del braccio al gomito: serve a correggere la piega;
        /// 0 dove la correzione non serve (il Cubo a blocchi).</summary>
        [Tooltip("Raggio del braccio al gomito: serve a correggere la piega (0 = niente correzione, come il Cubo a blocchi).")]
        public float elbowRadius;

        /// <summary>Raggio della gamba al ginocchio: serve a correggere la
        /// piega; 0 dove la correzione non serve.</summary>
        [Tooltip("Raggio della gamba al ginocchio: serve a correggere la piega (0 = niente correzione).")]
        public float kneeRadius;

        /// <summary>Centro della punta del braccio sinistro, rispetto
        /// all'articolazione dell'avambraccio (posa base).</summary>
        [Tooltip("Centro della punta del braccio sinistro, rispetto all'articolazione dell'avambraccio (posa base).")]
        public Vector3 handLeft;

        /// <summary>Centro della punta del braccio destro, rispetto
        /// all'articolazione dell'avambraccio (posa base).</summary>
        [Tooltip("Centro della punta del braccio destro, rispetto all'articolazione dell'avambraccio (posa base).")]
        public Vector3 handRight;

        /// <summary>Dove sta il fucile impugnato, rispetto all'osso del petto.</summary>
        [Tooltip("Dove sta il fucile impugnato, rispetto all'osso del petto.")]
        public Vector3 gunHold;

        /// <summary>Gli occhi della prima persona, rispetto all'osso della testa.</summary>
        [Tooltip("Gli occhi della prima persona, rispetto all'osso della testa.")]
        public Vector3 eyeOffset;

        /// <summary>Quanto la cima della testa sta sopra l'articolazione della testa.</summary>
        [Tooltip("Quanto la cima della testa sta sopra l'articolazione della testa.")]
        public float headTop;

        /// <summary>Quanto la schiena sporge dietro l'origine stando in piedi
        /// (metà spessore del busto).</summary>
        [Tooltip("Quanto la schiena sporge dietro l'origine stando in piedi (metà spessore del busto).")]
        public float backExtent = 0.16f;

        /// <summary>L'avambraccio destro da solo (origine nel gomito, braccio
        /// lungo −Y): la mano che si vede in prima persona.</summary>
        [Tooltip("L'avambraccio destro da solo (origine nel gomito, braccio lungo −Y): la mano che si vede in prima persona.")]
        public Mesh firstPersonForearm;

        /// <summary>
        /// Spostamento verticale del bacino per ogni posa di
        /// <see cref="PoseLibrary"/>: il punto più basso del corpo tocca terra.
        /// </summary>
        [Tooltip("Spostamento verticale del bacino per ogni posa di PoseLibrary: il punto più basso del corpo tocca terra.")]
        public float[] poseHipsDrop;

        /// <summary>Lo spostamento della posa con questo indice nella libreria.</summary>
        public float PoseHipsDrop(int index)
        {
            // A per-shape table wins when it covers the index. Otherwise the pose's own
            // HipsOffset.y is used, and an index out of the library gives 0.
            if (poseHipsDrop != null && index >= 0 && index < poseHipsDrop.Length) return poseHipsDrop[index];
            return index < 0 || index >= PoseLibrary.All.Count ? 0f : PoseLibrary.All[index].HipsOffset.y;
        }

        /// <summary>
        /// Il padre di ogni osso portante, nell'ordine di MannequinBone
        /// (-1 per la radice).
        /// </summary>
        public static readonly int[] JointParents =
        {
            -1, 0, 1, 2, 2, 4, 2, 6, 0, 8, 0, 10,
        };

        /// <summary>Il padre di ogni osso di aiuto, nello stesso ordine di
        /// <see cref="HelperDriven"/>.</summary>
        public static readonly MannequinBone[] HelperParents =
        {
            MannequinBone.UpperArmL, MannequinBone.UpperArmR,
            MannequinBone.UpperLegL, MannequinBone.UpperLegR,
        };

        /// <summary>Le ossa (gomito/ginocchio) che le ossa di aiuto seguono — in ordine.</summary>
        public static readonly MannequinBone[] HelperDriven =
        {
            MannequinBone.LowerArmL, MannequinBone.LowerArmR,
            MannequinBone.LowerLegL, MannequinBone.LowerLegR,
        };

        /// <summary>I nomi delle ossa di aiuto, in ordine.</summary>
        public static readonly string[] HelperNames = { "Gomito L", "Gomito R", "Ginocchio L", "Ginocchio R" };

        /// <summary>Lunghezza dell'avambraccio: braccio di chi impugna il fucile.</summary>
        public float ForearmLength => handRight.magnitude;
    }
}
