using System.Collections.Generic;
using PaintHide.Core;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Uno stendardo pubblicitario: se c'è un'immagine la incolla sul riquadro; senza, resta lo
    /// stendardo di sempre col segnaposto.
    /// </summary>
    public class StendardoPubblicita : MonoBehaviour
    {
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

        /// <summary>
        /// Only enabled banners are listed; Trova looks here, so a disabled banner cannot be found.
        /// </summary>
        private static readonly List<StendardoPubblicita> tutti = new List<StendardoPubblicita>();

        [Tooltip("0 = lo stendardo a ovest del ponte, 1 = quello a est.")]
        [SerializeField] private int numero;

        [Tooltip("Il riquadro su cui va l'immagine (texture _BaseMap, UV 0–1 sulla faccia davanti).")]
        [SerializeField] private Renderer riquadro;

        [Tooltip("La scritta \"Spazio pubblicitario\": si nasconde quando c'è un'immagine.")]
        [SerializeField] private GameObject segnaposto;

        /// <summary>Misure dello stendardo.</summary>
        public const float Larghezza = 2.2f;
        public const float Altezza = 3.9f;

        /// <summary>Gli stendardi messi in scena.</summary>
        public static IReadOnlyList<StendardoPubblicita> Tutti => tutti;

        public int Numero => numero;

        /// <summary>Vero se c'è un'immagine (altrimenti resta lo stendardo col segnaposto).</summary>
        public bool HaImmagine { get; private set; }

        private MaterialPropertyBlock blocco;

        private void OnEnable()
        {
            // The Contains check stops a banner from being listed twice.
            if (!tutti.Contains(this))
                tutti.Add(this);
        }

        private void OnDisable() => tutti.Remove(this);

        /// <summary>L'immagine sul riquadro (null = ripristina lo stendardo e il segnaposto).</summary>
        public void MostraImmagine(Texture immagine)
        {
            if (riquadro == null)
                return;
            if (blocco == null)
                blocco = new MaterialPropertyBlock();

            // The existing block is read first so that setting an image keeps any other overrides
            // already on the renderer.
            riquadro.GetPropertyBlock(blocco);
            if (immagine != null)
                blocco.SetTexture(BaseMap, immagine);
            else
                blocco.Clear();
            riquadro.SetPropertyBlock(blocco);

            HaImmagine = immagine != null;
            if (segnaposto != null)
                segnaposto.SetActive(!HaImmagine);
        }

        /// <summary>Lo stendardo con quel numero (null se non c'è nella scena).</summary>
        public static StendardoPubblicita Trova(int numero)
        {
            foreach (StendardoPubblicita stendardo in tutti)
                if (stendardo.numero == numero)
                    return stendardo;
            return null;
        }
    }

    /// <summary>
    /// La scritta sulla targa: di tanto in tanto ogni lettera si dissolve nel colore della targa e
    /// torna, ognuna col suo ritardo.
    /// </summary>
    public class TitoloMimetico : MonoBehaviour
    {
        private static readonly int ColoreId = Shader.PropertyToID("_BaseColor");

        [Tooltip("Le lettere, ognuna con due parti: la faccia e i fianchi.")]
        [SerializeField] private Renderer[] lettere;

        [Tooltip("Il colore di ogni parte delle lettere (faccia, fianchi), quello dei loro materiali.")]
        [SerializeField] private Color[] colori;

        [Tooltip("Il colore della targa dietro le lettere: quello che prendono quando si nascondono.")]
        [SerializeField] private Color mimetico;

        /// <summary>La durata di un'onda, in secondi.</summary>
        [SerializeField] private float periodo = 8f;

        /// <summary>Ritardo di ogni lettera, in secondi (l'ultimo vale per quelle che seguono).</summary>
        [SerializeField] private float[] ritardi = { 3f, 3.3f, 3.6f, 3.9f };

        public const float Resta = 0.08f;

        private MaterialPropertyBlock blocco;
        private float[] ultimo;

        /// <summary>Imposta le lettere, i loro colori e quello della targa.</summary>
        public void Imposta(Renderer[] parti, Color[] coloriParti, Color coloreTarga)
        {
            lettere = parti;
            colori = coloriParti;
            mimetico = coloreTarga;
        }

        private void Awake()
        {
            blocco = new MaterialPropertyBlock();
            // The array is sized from lettere at Awake time; Imposta called later with more
            // letters would overrun it in Update.
            ultimo = new float[lettere?.Length ?? 0];
            for (int i = 0; i < ultimo.Length; i++)
                ultimo[i] = -1f;
        }

        /// <summary>Quanto si vede una lettera nel punto t (0–1) dell'onda: piena fino a metà, poi
        /// sfuma fino a Resta, resta nascosta per un tratto e torna piena entro la fine.</summary>
        public static float Visibile(float t)
        {
            if (t < 0.5f)
                return 1f;
            if (t < 0.6f)
                return Mathf.Lerp(1f, Resta, Dolce((t - 0.5f) / 0.1f));
            if (t < 0.75f)
                return Resta;
            return Mathf.Lerp(Resta, 1f, Dolce((t - 0.75f) / 0.25f));
        }

        /// <summary>
        /// Smoothstep: 0 at 0 and 1 at 1 with zero slope at both ends, so the fades have no sudden
        /// jumps.
        /// </summary>
        private static float Dolce(float x) => x * x * (3f - 2f * x);

        private void Update()
        {
            if (lettere == null || colori == null)
                return;
            float punto = Time.timeSinceLevelLoad;
            for (int i = 0; i < lettere.Length; i++)
                if (lettere[i] != null)
                {
                    // Letters past the end of ritardi use the last delay; an empty ritardi would
                    // make this index -1.
                    float sfasato = punto - ritardi[Mathf.Min(i, ritardi.Length - 1)];
                    // Before its delay a letter stays fully visible; after that its wave repeats
                    // every periodo seconds.
                    float visibile = sfasato < 0f ? 1f : Visibile(Mathf.Repeat(sfasato, periodo) / periodo);
                    // Letters whose visibility changed by less than 0.002 are skipped, which
                    // avoids a property block write every frame.
                    if (Mathf.Abs(visibile - ultimo[i]) < 0.002f)
                        continue;
                    ultimo[i] = visibile;
                    // Each entry of colori goes to the sub-material with the same index, so colori
                    // must follow the materials' order.
                    for (int parte = 0; parte < colori.Length; parte++)
                    {
                        blocco.Clear();
                        // visibile 1 gives the part's own colour, Resta gives almost the plate
                        // colour.
                        blocco.SetColor(ColoreId, Color.Lerp(colori[parte], mimetico, 1f - visibile));
                        lettere[i].SetPropertyBlock(blocco, parte);
                    }
                }
        }
    }
}
