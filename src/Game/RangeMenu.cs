using PaintHide.Core;
using PaintHide.Net;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// L'isoletta di tiro: la zona, la pedana d'arrivo e i messaggi per chi tira.
    /// </summary>
    public class PracticeRange : MonoBehaviour
    {
        /// <summary>
        /// Set in OnEnable; the last one enabled wins, and it is cleared only by the instance that
        /// set it.
        /// </summary>
        public static PracticeRange Instance { get; private set; }

        [Tooltip("Dove si arriva, guardando verso i bersagli.")]
        [SerializeField] private Transform arrival;

        [Tooltip("Tutta l'isoletta di tiro (non i bersagli).")]
        [SerializeField] private BoxCollider area;

        /// <summary>Dove si arriva, guardando verso i bersagli.</summary>
        public Transform Arrival => arrival;

        /// <summary>Un messaggio dalla stanza di tiro.</summary>
        public static event System.Action<string> Message;

        /// <summary>Dentro l'isoletta?</summary>
        public bool Contains(Vector3 position)
            => area != null && area.bounds.Contains(position + Vector3.up * 0.1f);

        /// <summary>Manda un messaggio a chi lo mostra.</summary>
        public static void Report(string text) => Message?.Invoke(text);

        private void OnEnable() => Instance = this;
        private void OnDisable()
        {
            if (Instance == this)
                Instance = null;
        }
    }

    /// <summary>
    /// Un bersaglio dell'isoletta: colpito, fa un lampo sul corpo.
    /// </summary>
    public class PracticeTarget : MonoBehaviour
    {
        [SerializeField] private float distance;
        [SerializeField] private Color color = new Color(1f, 0.62f, 0.3f);
        [SerializeField] private Color flashColor = new Color(1f, 0.25f, 0.62f);
        [SerializeField] private Renderer body;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private const float FlashSeconds = 0.35f;

        /// <summary>
        /// Starting at -10 keeps a target that has never been hit out of the flash.
        /// </summary>
        private float flashTime = -10f;
        private MaterialPropertyBlock properties;

        /// <summary>Quanto è lontano.</summary>
        public float Distance => distance;

        /// <summary>L'impatto del tiro: un lampo sul corpo.</summary>
        public void Hit() => flashTime = Time.time;

        private void Update()
        {
            if (body == null)
                return;

            // The colour goes from flashColor back to color over 0.35 s; updates keep running
            // until 1.5x that (0.525 s), so the final colour is written before they stop.
            float fraction = (Time.time - flashTime) / FlashSeconds;
            if (fraction > 1.5f)
                return;

            if (properties == null)
                properties = new MaterialPropertyBlock();
            properties.SetColor(BaseColorId, Color.Lerp(flashColor, color, Mathf.Clamp01(fraction)));
            body.SetPropertyBlock(properties);
        }
    }

    /// <summary>
    /// Una pedana dell'isoletta di tiro: chi ci resta sopra entra nell'isoletta (o, da quella di ritorno, torna nella lobby).
    /// </summary>
    public class RangePad : MonoBehaviour
    {
        public static readonly System.Collections.Generic.List<RangePad> Tutte =
            new System.Collections.Generic.List<RangePad>();
        /// <summary>
        /// A weapon chosen elsewhere overrides the player's current one when entering; -1 means the
        /// current WeaponId is used.
        /// </summary>
        public static int ChosenWeapon = -1;

        [SerializeField] private BoxCollider zone;

        [Tooltip("Vero sulla pedana dell'isoletta: riporta nella lobby.")]
        [SerializeField] private bool leave;

        private const float StandSeconds = 0.3f;
        private const float RepeatSeconds = 2f;

        private float standing;
        private float lastRequest = -10f;

        /// <summary>
        /// With no zone assigned, a 1-unit box at the pad's position stands in for it.
        /// </summary>
        public Bounds Zona => zone != null ? zone.bounds : new Bounds(transform.position, Vector3.one);
        public bool Ritorno => leave;

        private void OnEnable() => Tutte.Add(this);
        private void OnDisable() => Tutte.Remove(this);

        private void Update()
        {
            PlayerNetwork local = PlayerNetwork.Local;
            if (zone == null || local == null || !local.Movement.enabled)
                return;

            bool onPad = zone.bounds.Contains(local.transform.position + Vector3.up * 0.1f);
            // Time on the pad resets to zero as soon as the player steps off, so the 0.3 s must be
            // spent in one go.
            standing = onPad ? standing + Time.deltaTime : 0f;
            // After one request the pad waits 2 s before sending another, even if the player is
            // still on it.
            if (standing < StandSeconds || Time.time - lastRequest < RepeatSeconds)
                return;

            lastRequest = Time.time;
            if (leave)
                local.RequestLeaveRange();
            else
                local.RequestEnterRange(ChosenWeapon >= 0 ? ChosenWeapon : local.WeaponId);
        }
    }
}
