using PaintHide.Core;
using PaintHide.Net;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Il parkour della lobby: zone di partenza e di arrivo, un cronometro e il record in locale.
    /// Con più partenze, una per percorso, chi sale su una pedana corre quel percorso, e il
    /// tempo/record è separato per percorso (chiave storage = recordKey + "." + indice).
    /// Il test è solo di posizione.
    /// </summary>
    public class ParkourCourse : MonoBehaviour
    {
        private enum State { Idle, Ready, Running }

        /// <summary>
        /// Records live under this key in browser storage; with several start zones each route gets
        /// its own key, e.g. "PaintHide.Parkour.Record.2".
        /// </summary>
        private const string DefaultRecordKey = "PaintHide.Parkour.Record";
        /// <summary>
        /// Standing on the lobby floor for more than half a second ends the run as a fall; shorter
        /// touches, such as a landing, are forgiven.
        /// </summary>
        private const float FloorGraceSeconds = 0.5f;
        private const float FinishMessageSeconds = 6f;
        private const float FailMessageSeconds = 3f;

        [Tooltip("Dove si salva il record nel browser: un parkour nuovo ha la sua chiave (con più percorsi, una per percorso).")]
        [SerializeField] private string recordKey = DefaultRecordKey;
        [Tooltip("Zona sopra la pedana PARTENZA.")]
        [SerializeField] private BoxCollider startZone;
        [Tooltip("Più partenze, una per percorso, verso lo stesso traguardo. Vuoto = solo startZone.")]
        [SerializeField] private BoxCollider[] startZones;
        [Tooltip("Il nome di ogni percorso, nell'ordine di startZones (si legge nel cronometro).")]
        [SerializeField] private string[] routeNames;
        [Tooltip("Zona sopra la stella del TRAGUARDO.")]
        [SerializeField] private BoxCollider finishZone;
        [Tooltip("Tutta la sala: fuori da qui (es. nella mappa) il parkour non conta.")]
        [SerializeField] private BoxCollider hallZone;
        [Tooltip("Altezza del pavimento della lobby.")]
        [SerializeField] private float floorHeight;
        [SerializeField] private ParticleSystem confetti;

        private static ParkourCourse instance;
        /// <summary>
        /// A cache shared across instances so browser storage is read at most once per key; it also
        /// holds the value written by SetRecord.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> records =
            new System.Collections.Generic.Dictionary<string, float>();
        private State state;
        private float startTime;
        private float elapsed;
        private float floorSeconds;
        private Vector3 lastPosition;
        private int route;
        /// <summary>
        /// Starting at -100 keeps the finish and fail messages hidden until something actually
        /// happens.
        /// </summary>
        private float lastFinishTime = -100f;
        private float lastFailTime = -100f;
        private float lastFinishSeconds;

        /// <summary>Chi guarda: (secondi, record battuto) dopo ogni corsa finita.</summary>
        public static event System.Action<float, bool> Finished;

        /// <summary>Il TUO miglior tempo, in secondi. 0 se non ne hai ancora uno.</summary>
        public static float Record
            => (instance != null) ? instance.RecordOf(instance.route) : 0f;

        /// <summary>La chiave dei tempi: una sola, o una per percorso (recordKey.indice).</summary>
        private bool ManyRoutes => startZones != null && startZones.Length > 1;

        /// <summary>
        /// With zero or one start zones every route shares the bare key, so adding a second zone
        /// moves the records onto new keys.
        /// </summary>
        private string RecordKey(int index) => ManyRoutes ? $"{recordKey}.{index}" : recordKey;
        /// <summary>
        /// A missing stored value reads as 0, which means no record yet.
        /// </summary>
        private float RecordOf(int index)
        {
            string key = RecordKey(index);
            if (!records.TryGetValue(key, out float value))
                records[key] = value = BrowserStorage.GetFloat(key, 0f);
            return value;
        }

        private void SetRecord(int index, float value)
        {
            string key = RecordKey(index);
            records[key] = value;
            BrowserStorage.SetFloat(key, value);
        }

        /// <summary>"" fuori dai percorsi: altrimenti «via delle molle».</summary>
        private string RouteLabel
            => ManyRoutes && routeNames != null && route < routeNames.Length
               && !string.IsNullOrEmpty(routeNames[route])
                ? "  ·  " + Lingua.T(routeNames[route])
                : "";

        // I nomi dei percorsi li decide l'oggetto nella scena: le frasi si annotano qui per la traduzione.
        internal static readonly string[] NomiDaTradurre =
        {
            Lingua.N("via delle molle"),
            Lingua.N("via dei balconi"),
            Lingua.N("via del portone"),
        };

        /// <summary>Quale pedana tocca chi guarda (o -1 fuori da tutte): è il suo percorso.</summary>
        private int StartAt(Vector3 feet)
        {
            // With no startZones array the single startZone counts as route 0.
            if (startZones == null || startZones.Length == 0)
                return startZone != null && startZone.bounds.Contains(feet) ? 0 : -1;
            for (int i = 0; i < startZones.Length; i++)
                if (startZones[i] != null && startZones[i].bounds.Contains(feet))
                    return i;
            return -1;
        }

        /// <summary>La riga di sopra: «PARKOUR   3,4 s», «record 9,0 s», «Caduto», poi «Finito in».</summary>
        public static string StatusText => instance != null ? instance.Status() : "";

        /// <summary>I secondi come li sente chi guarda, col decimale da lì: «3,4 s» / «3.4 s».</summary>
        public static string FormatSeconds(float seconds)
            => seconds.ToString("0.0", Lingua.Cultura) + " s";

        private void OnEnable() => instance = this;
        private void OnDisable()
        {
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// Ready and Running win over the recent finish or fail messages; the finish message lasts
        /// 6 s and is checked before the fail one.
        /// </summary>
        private string Status()
        {
            float record = RecordOf(route);
            string best = record > 0f ? "   ·   " + Lingua.T("record {0}", FormatSeconds(record)) : "";
            switch (state)
            {
                case State.Ready: return Lingua.T("Scendi dalla pedana: il tempo parte") + RouteLabel + best;
                case State.Running: return Lingua.T("PARKOUR") + RouteLabel + "   " + FormatSeconds(elapsed);
            }

            if (Time.time - lastFinishTime < FinishMessageSeconds)
                return Lingua.T("Finito in {0}", FormatSeconds(lastFinishSeconds)) + best;
            if (Time.time - lastFailTime < FailMessageSeconds)
                return Lingua.T("Caduto!  Riparti dalla pedana PARTENZA");
            return "";
        }

        /// <summary>
        /// Order matters: leaving the hall or teleporting resets, standing on a pad rearms, and
        /// only stepping off a pad starts the clock.
        /// </summary>
        private void Update()
        {
            PlayerNetwork local = PlayerNetwork.Local;
            // When there is no local player or movement is disabled, any run in progress is
            // dropped.
            if (local == null || !local.Movement.enabled)
            {
                state = State.Idle;
                return;
            }

            Vector3 position = local.transform.position;
            // The feet point sits 0.1 above the position so a player standing right on a zone's
            // floor still counts as inside it.
            Vector3 feet = position + Vector3.up * 0.1f;

            // Teletrasporto (es. l'isoletta dei bersagli): non è una corsa.
            bool teleported = (position - lastPosition).sqrMagnitude > 8f * 8f;
            lastPosition = position;
            if (teleported || hallZone == null || !hallZone.bounds.Contains(feet))
            {
                state = State.Idle;
                return;
            }

            // While standing on a pad the run keeps resetting, so the time is measured from the
            // frame the player steps off.
            int stand = StartAt(feet);
            if (stand >= 0)
            {
                // Sulla pedana: pronto, e il cronometro si azzera.
                route = stand;
                state = State.Ready;
                elapsed = 0f;
                floorSeconds = 0f;
                return;
            }

            if (state == State.Ready)
            {
                state = State.Running;
                startTime = Time.time;
            }

            if (state != State.Running)
                return;

            elapsed = Time.time - startTime;

            // The finish check comes before the floor check, so landing on the finish zone at
            // floor height still counts.
            if (finishZone != null && finishZone.bounds.Contains(feet))
            {
                Finish(local);
                return;
            }

            // Tornare a terra senza finire = hai sbagliato strada.
            bool aboveFloor = local.Movement.IsGrounded && position.y < floorHeight + 0.25f;
            floorSeconds = aboveFloor ? floorSeconds + Time.deltaTime : 0f;
            if (floorSeconds > FloorGraceSeconds)
            {
                state = State.Idle;
                lastFailTime = Time.time;
            }
        }

        private void Finish(PlayerNetwork local)
        {
            state = State.Idle;
            lastFinishTime = Time.time;
            lastFinishSeconds = elapsed;

            float record = RecordOf(route);
            // A record of 0 means none yet, so the first finish always becomes the record.
            bool newRecord = record <= 0f || elapsed < record;
            if (newRecord)
                SetRecord(route, elapsed);

            if (confetti != null)
                confetti.Play(true);

            Finished?.Invoke(elapsed, newRecord);
            // The time is reported after the local record is saved, whether or not it is a new
            // record.
            local.ReportParkour(elapsed);
        }
    }
}
