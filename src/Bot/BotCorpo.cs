using System.Collections.Generic;
using UnityEngine;
using PaintHide.Net;

namespace PaintHide.Bot
{
    /// <summary>
    /// Il corpo del bot come nuvola di punti, ricavata da una mesh normale.
    /// La nuvola rappresenta le forme di un personaggio punto per punto:
    /// basta spostare le ossa e la nuvola segue la posa della mesh.
    ///
    /// I punti di una mesh si scelgono una volta sola e si tengono da parte:
    /// a ogni chiamata si ricalcola soltanto dove stanno nella posa corrente.
    /// </summary>
    public static class BotCorpo
    {
        /// <summary>Un punto fotografato: dove sta, coi pesi d'osso e la normale di origine.</summary>
        private struct Campione
        {
            public Vector3 Posizione;
            public Vector3 Normale;
            public BoneWeight Pesi;
            public float Piega;
        }

        /// <summary>Come l'altra forma di Punti, contro il modello del personaggio.</summary>
        public static bool Punti(PlayerNetwork giocatore, int quanti, List<Punto> esito, out float passo)
        {
            esito.Clear();
            passo = 0f;
            var mesh = giocatore.Body != null && giocatore.Body.Shape != null ? giocatore.Body.Shape.mesh : null;
            var pelle = giocatore.TryGetComponent(out PaintHide.Paint.PaintableCharacter fa) ? fa.TargetRenderer as SkinnedMeshRenderer : null;
            // A character whose renderer is not a SkinnedMeshRenderer gets no points and false,
            // even when its body has a mesh.
            return pelle != null && Punti(mesh, pelle.bones, quanti, esito, out passo);
        }

        /// <summary>Un punto del corpo: dov'è a riposo, dov'è ora e quanto si piega.</summary>
        public struct Punto
        {
            public Vector3 Base;
            public Vector3 Mondo;
            public Vector3 Normale;
            public float Piega;
        }

        /// <summary>
        /// Cached per mesh and count, so asking the same mesh for a different count samples again
        /// from scratch and adds another entry.
        /// </summary>
        private static readonly Dictionary<(Mesh, int), (Campione[], float)> scelti = new Dictionary<(Mesh, int), (Campione[], float)>();
        private static readonly Dictionary<Mesh, Matrix4x4[]> posaBaseNota = new Dictionary<Mesh, Matrix4x4[]>();
        /// <summary>
        /// This buffer is shared by every call and only grows, so it holds stale bones past
        /// posaBase.Length and is not safe to use from two threads at once.
        /// </summary>
        private static Matrix4x4[] matrici;

        /// <summary>
        /// Calcola circa <paramref name="quanti"/> punti sulla superficie della mesh,
        /// tenendoli il più possibile a distanza uguale, e li porta nella posa corrente.
        ///
        /// Si scelgono punti a caso sulla mesh, con probabilità proporzionale all'area del
        /// triangolo su cui cadono, così che le zone larghe ne prendano di più. Poi si
        /// scartano quelli troppo vicini fra loro (disco di Poisson), così che sulle parti
        /// piccole non si sovrappongano. La scelta si fa una volta sola per mesh e numero
        /// di punti, perché è un passaggio pesante.
        /// </summary>
        public static bool Punti(Mesh mesh, Transform[] ossa, int quanti, List<Punto> esito, out float passo)
        {
            esito.Clear();
            passo = 0f;
            if (mesh == null || !mesh.isReadable) return false;
            var posaBase = PosaBase(mesh);
            // Bone i must match bind pose i, so fewer bones than bind poses would index past the
            // array; extra bones are ignored.
            if (ossa == null || ossa.Length < posaBase.Length || posaBase.Length == 0) return false;

            var (campioni, passoTrovato) = Scegli(mesh, quanti);
            if (campioni == null || campioni.Length == 0) return false;
            passo = passoTrovato;

            // Matrice di ogni osso nella posa corrente, già composta con la sua posa di
            // base: così ogni punto vale una somma pesata di prodotti per matrice.
            if (matrici == null || matrici.Length < posaBase.Length) matrici = new Matrix4x4[posaBase.Length];
            for (var i = 0; i < posaBase.Length; i++)
                matrici[i] = ossa[i] != null ? ossa[i].localToWorldMatrix * posaBase[i] : Matrix4x4.identity;

            foreach (var c in campioni)
            {
                var pesi = c.Pesi;
                var mondo = Vector3.zero;
                var normale = Vector3.zero;
                var tot = 0f;
                Somma(matrici, pesi.boneIndex0, pesi.weight0, c, ref mondo, ref normale, ref tot);
                Somma(matrici, pesi.boneIndex1, pesi.weight1, c, ref mondo, ref normale, ref tot);
                Somma(matrici, pesi.boneIndex2, pesi.weight2, c, ref mondo, ref normale, ref tot);
                Somma(matrici, pesi.boneIndex3, pesi.weight3, c, ref mondo, ref normale, ref tot);
                // A sample whose four weights are all zero, or whose bones are all out of range,
                // is skipped, so the result can hold fewer points than were chosen.
                if (tot <= 0.0001f) continue;
                esito.Add(new Punto
                {
                    Base = c.Posizione,
                    Mondo = mondo / tot,
                    Normale = normale.normalized,
                    Piega = c.Piega,
                });
            }
            return esito.Count > 0;
        }

        private static Matrix4x4[] PosaBase(Mesh mesh)
        {
            // mesh.bindposes restituisce una copia a ogni lettura: meglio ricavarli una volta sola.
            if (!posaBaseNota.TryGetValue(mesh, out var posa))
                posaBaseNota[mesh] = posa = mesh.bindposes;
            return posa;
        }

        private static void Somma(Matrix4x4[] matrici, int osso, float peso, Campione campione,
            ref Vector3 mondo, ref Vector3 normale, ref float totale)
        {
            // Bone indices past the matrix table are ignored rather than throwing, and their
            // weight does not count toward the total.
            if (peso <= 0f || osso < 0 || osso >= matrici.Length) return;
            mondo += matrici[osso].MultiplyPoint3x4(campione.Posizione) * peso;
            normale += matrici[osso].MultiplyVector(campione.Normale) * peso;
            totale += peso;
        }

        private static (Campione[], float) Scegli(Mesh mesh, int quanti)
        {
            if (scelti.TryGetValue((mesh, quanti), out var gia)) return gia;

            var vertici = mesh.vertices;
            var normali = mesh.normals;
            var colori = mesh.colors;
            var pesi = mesh.boneWeights;
            var triangoli = mesh.triangles;
            // Weights are read per vertex, so a mesh without one BoneWeight for each vertex cannot
            // be skinned and yields nothing.
            if (vertici.Length == 0 || pesi.Length != vertici.Length || triangoli.Length < 3) return (null, 0f);

            // Area dei triangoli, accumulata: con una ricerca binaria si sorteggia
            // un triangolo con probabilità proporzionale alla sua superficie.
            var triangoliConNormale = normali.Length == vertici.Length;
            var triangoliConColore = colori.Length == vertici.Length;
            var quantiTriangoli = triangoli.Length / 3;
            var cumulata = new float[quantiTriangoli];
            var superficie = 0f;
            for (var t = 0; t < quantiTriangoli; t++)
            {
                var a = vertici[triangoli[t * 3]];
                var b = vertici[triangoli[t * 3 + 1]];
                var c = vertici[triangoli[t * 3 + 2]];
                superficie += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                cumulata[t] = superficie;
            }
            // A mesh made only of degenerate triangles has zero area, and the draw below would
            // have nothing to pick from.
            if (superficie <= 0f) return (null, 0f);

            // Più candidati ci sono, più il risultato si distribuisce bene.
            var rng = new System.Random(12345);
            // Six candidates per wanted point leaves the thinning pass room to reach the target;
            // quanti of zero gives no candidates and later an empty result.
            var candidati = new Campione[quanti * 6];
            for (var i = 0; i < candidati.Length; i++)
            {
                var estratto = (float)rng.NextDouble() * superficie;
                var t = System.Array.BinarySearch(cumulata, estratto);
                // BinarySearch returns the complement of the first larger entry when there is no
                // exact match; the clamp covers a draw equal to the total area, which would
                // otherwise point past the last triangle.
                if (t < 0) t = Mathf.Min(~t, quantiTriangoli - 1);
                var ia = triangoli[t * 3];
                var ib = triangoli[t * 3 + 1];
                var ic = triangoli[t * 3 + 2];

                // Punto a caso dentro il triangolo (coordinate baricentriche uniformi).
                var u = (float)rng.NextDouble();
                var v = (float)rng.NextDouble();
                // Folding the pair back into the lower triangle keeps the point inside without
                // biasing it: u 0.7, v 0.6 becomes 0.3, 0.4.
                if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                var w = 1f - u - v;

                // Il peso viene dal vertice più vicino, non da una media: nei punti di
                // giunzione una media farebbe galleggiare il punto fuori dal corpo.
                var dove = w >= u && w >= v ? ia : (u >= v ? ib : ic);
                candidati[i] = new Campione
                {
                    Posizione = vertici[ia] * w + vertici[ib] * u + vertici[ic] * v,
                    Normale = (triangoliConNormale
                        ? (normali[ia] * w + normali[ib] * u + normali[ic] * v).normalized
                        : Vector3.up),
                    Pesi = pesi[dove],
                    Piega = triangoliConColore ? colori[ia].r * w + colori[ib].r * u + colori[ic].r * v : 1f,
                };
            }

            // Passo iniziale: quello che su una superficie piana darebbe circa il
            // numero di punti voluto; poi si corregge per qualche prova.
            var passoIniziale = Mathf.Sqrt(superficie / Mathf.Max(1, quanti)) * 0.9f;
            List<Campione> sparsi = null;
            for (var prova = 0; prova < 8; prova++)
            {
                sparsi = Sparsi(candidati, passoIniziale);
                var rapporto = sparsi.Count / (float)quanti;
                if (rapporto > 0.9f && rapporto < 1.1f) break;
                // Too many points (ratio above 1) widens the spacing by the square root of the
                // ratio, clamped to halve or double per try; after eight tries the last result is
                // kept even if it is outside ±10%.
                passoIniziale *= Mathf.Clamp(Mathf.Sqrt(rapporto), 0.5f, 2f);
            }
            // Il risultato si tiene per mesh e numero di punti.
            var esito = (sparsi.ToArray(), passoIniziale);
            scelti[(mesh, quanti)] = esito;
            return esito;
        }

        /// <summary>
        /// Tiene i candidati a almeno <paramref name="distanza"/> l'uno dall'altro, in
        /// una griglia di quella cella: ogni punto si confronta coi soli punti delle
        /// ventisette celle vicine, e non con tutti.
        /// </summary>
        private static List<Campione> Sparsi(Campione[] candidati, float distanza)
        {
            var griglia = new Dictionary<Vector3Int, List<Vector3>>();
            var tenuti = new List<Campione>();
            var distanzaQuadra = distanza * distanza;
            foreach (var c in candidati)
            {
                var p = c.Posizione;
                // With cells as wide as the spacing, any point closer than that lies in this cell
                // or one of the 26 around it.
                var cella = Vector3Int.FloorToInt(p / distanza);
                var troppoVicino = false;
                for (var dx = -1; dx <= 1 && !troppoVicino; dx++)
                    for (var dy = -1; dy <= 1 && !troppoVicino; dy++)
                        for (var dz = -1; dz <= 1 && !troppoVicino; dz++)
                            if (griglia.TryGetValue(cella + new Vector3Int(dx, dy, dz), out var gia))
                                foreach (var q in gia)
                                    if ((q - p).sqrMagnitude < distanzaQuadra) { troppoVicino = true; break; }
                // Candidates are taken in draw order and the first one in an area wins, so the
                // result depends on that order as well as the spacing.
                if (troppoVicino) continue;

                tenuti.Add(c);
                if (!griglia.TryGetValue(cella, out var nella)) griglia[cella] = nella = new List<Vector3>();
                nella.Add(p);
            }
            return tenuti;
        }
    }
}
