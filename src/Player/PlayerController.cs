using System;
using System.Collections.Generic;
using System.Globalization;
using PaintHide.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PaintHide.Player
{
    /// <summary>
    /// Il movimento del personaggio sul CharacterController: camminare, correre,
    /// saltare, strisciare a terra, bloccarsi (e attaccarsi al muro alle spalle),
    /// salire sul muro, scavalcare i muretti. Lo guidano i tasti del giocatore,
    /// oppure il codice dei bot con DirezioneGuida, CorsaGuida e MuroGuida. Sugli
    /// altri giocatori è spento e ne mostra lo stato ricevuto (ApplyRemoteState).
    /// Le misure del corpo sono in unità del corpo, scalate dalla taglia.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : MonoBehaviour
    {
        /// Le taglie, dalla più piccola: la prima è quella di tutti all'inizio.
        public static readonly float[] Sizes = { 0.35f, 0.525f, 0.7f };

        private const string SizePrefsKey = "PaintHide.Taglia";

        // Il gradino salito e la pendenza massima, come li conoscono i bot (BotParametri).
        private const float Gradino = 0.56f;
        private const float Pendenza = 45f;
        // Ci si attacca a un muro fino a questa distanza oltre la schiena (unità del corpo).
        private const float PresaMuro = 0.5f;
        private const float MaxNormaleMuroY = 0.3f;
        private const float VelocitaScavalco = 3f;
        private const int Maschera = PhysicsLayers.WorldMask;

        [SerializeField] private float walkSpeed = 3.2f;
        [SerializeField] private float sprintSpeed = 5.7f;
        [Tooltip("Velocità strisciando a terra (m/s).")]
        [SerializeField] private float crawlSpeed = 0.8f;
        [Tooltip("Altezza del salto (m).")]
        [SerializeField] private float jumpHeight = 0.6f;
        [Tooltip("Gravità del gioco (m/s²).")]
        [SerializeField] private float gravity = 14.285714f;
        [Tooltip("Velocità salendo sul muro (m/s).")]
        [SerializeField] private float climbSpeed = 0.8f;
        [SerializeField] private float turnSpeed = 720f;

        private CharacterController capsula;
        private PlayerPose posa;
        private PlayerPose pose => posa != null ? posa : (posa = GetComponent<PlayerPose>());
        private ContornoCorpo contorno;
        private readonly List<Vector3> contro = new List<Vector3>();

        private Vector3 orizzontale;
        private float vy;
        private float saltoRichiesto;
        private float pavimento;
        private bool moving, backward, grounded, attached;
        private float horizontalSpeed;
        private Vector3 puntoMuro, normaleMuro;
        private float baseMuro;
        private bool scavalcando;
        private Vector3 scavalcoSu;

        /// Lo stato che gli altri vedono di questo giocatore (PlayerAvatarSync).
        public struct RemoteState
        {
            public bool Moving;
            public bool Backward;
            public float HorizontalSpeed;
            public bool Grounded;
            public float VerticalVelocity;
            public bool Frozen;
            public bool Attached;
            public float WallRoll;
            public float WallDepth;
        }

        /// CaricaMappe risponde se un punto sta su una mappa non ancora aperta.
        public static Func<Vector3, bool> MappaMancante { get; set; }

        public static string SizeLabel(float size)
            => "x" + (size / Sizes[0]).ToString("0.0", CultureInfo.InvariantCulture);

        /// La taglia dell'ultima scelta; una salvata che non è tra le taglie torna alla prima.
        public static float SavedSize
        {
            get
            {
                float size = BrowserStorage.GetFloat(SizePrefsKey, Sizes[0]);
                return Array.IndexOf(Sizes, size) < 0 ? Sizes[0] : size;
            }
        }

        public float Size { get; private set; } = Sizes[0];
        /// Il giocatore ha scelto una taglia (tasti - e +).
        public event Action<float> SizeChanged;
        public Func<bool> CanChangeSize { get; set; }
        public Func<bool> CanGoProne { get; set; }
        public PlayerCamera CameraRig { get; set; }
        public bool InputEnabled { get; set; } = true;
        public bool FreezeKeyEnabled { get; set; } = true;
        public bool Frozen { get; private set; }
        public bool Prone => pose != null && pose.Prone;
        public bool IsGrounded => grounded;
        public bool IsMoving => moving;
        public float HorizontalSpeed => horizontalSpeed;
        public float VerticalVelocity => grounded ? 0f : vy;
        public float WalkSpeed => walkSpeed;
        public float SprintSpeed => sprintSpeed;

        public bool AttachedToWall => attached;
        /// Quanto il corpo è dentro il muro: 0 la schiena lo tocca, 1 metà corpo dentro.
        public float WallDepth { get; private set; }
        /// Il giro del corpo attorno alla normale del muro, in gradi.
        public float WallRoll { get; private set; }
        /// Quanto si è saliti sul muro da dove ci si è attaccati.
        public float SalitaMuro => attached ? transform.position.y - baseMuro : 0f;
        public float VelocitaSulMuro => climbSpeed;
        /// Oltre questa profondità il corpo è sepolto troppo: non prende punti e si vede.
        public float ProfonditaAvviso => 0.5f;
        public bool BuriedTooMuch => attached && WallDepth > ProfonditaAvviso;
        /// Dove finirà lo scavalco in corso; null fuori dallo scavalco.
        public Vector3? ArrivoScavalco { get; private set; }
        /// Metà spessore del corpo (unità del corpo): la schiena dal centro.
        public float BodyHalfDepth { get; set; } = 0.16f;
        /// Fermo in aria finché la mappa sotto non è aperta.
        public bool InAttesaMappa { get; set; }

        public bool GuidaDaCodice { get; set; }
        /// Direzione nel mondo; la lunghezza (fino a 1) è la frazione della velocità.
        public Vector3 DirezioneGuida { get; set; }
        public bool CorsaGuida { get; set; }
        /// Sul muro: x di lato, y in su, da -1 a 1.
        public Vector2 MuroGuida { get; set; }

        private void Awake()
        {
            capsula = GetComponent<CharacterController>();
            if (capsula != null) capsula.slopeLimit = Pendenza;
            ApplySize(Sizes[0]);
        }

        private void Start()
        {
            contorno = new ContornoCorpo(transform, pose);
            pavimento = transform.position.y;
        }

        public void ApplySize(float size)
        {
            Size = size;
            transform.localScale = Vector3.one * size;
            if (capsula != null) capsula.stepOffset = Gradino * size;
        }

        /// Il salto parte appena si tocca terra, entro un quinto di secondo.
        public void RequestJump() => saltoRichiesto = 0.2f;

        /// Lanciato in alto (trampolino); falso se bloccato o in attesa della mappa.
        public bool Launch(float speed)
        {
            if (Frozen || InAttesaMappa) return false;
            FineScavalco();
            vy = speed;
            grounded = false;
            return true;
        }

        public void Teleport(Vector3 position, Quaternion rotation)
        {
            Frozen = false;
            Stacca();
            FineScavalco();
            orizzontale = Vector3.zero;
            vy = 0f;
            transform.SetPositionAndRotation(position, rotation);
            pavimento = position.y;
            if (CameraRig != null) CameraRig.Yaw = rotation.eulerAngles.y;
            if (MappaMancante != null) InAttesaMappa = MappaMancante(position);
        }

        /// Bloccarsi con un muro alle spalle attacca al muro; rifarlo sblocca e stacca.
        public void ToggleFreeze()
        {
            if (Frozen)
            {
                Frozen = false;
                Stacca();
                return;
            }
            Frozen = true;
            FineScavalco();
            orizzontale = Vector3.zero;
            vy = 0f;
            moving = false;
            horizontalSpeed = 0f;
            Attacca();
        }

        public void ToggleProne()
        {
            if (pose == null) return;
            if (Prone) pose.SetPose(PlayerPose.Standing);
            else if (CanGoProne == null || CanGoProne()) pose.SetPose(PoseLibrary.ATerra);
        }

        /// Il giro e la profondità sul muro; la posizione segue con RiappoggiaAlMuro.
        public void ImpostaMuro(float rotazione, float profondita)
        {
            if (!attached) return;
            WallRoll = Mathf.Repeat(rotazione, 360f);
            WallDepth = Mathf.Clamp01(profondita);
        }

        /// Rimette la schiena sul muro, alla profondità voluta, alla stessa altezza.
        public void RiappoggiaAlMuro()
        {
            if (!attached) return;
            float dietro = BodyHalfDepth * Size * (1f - WallDepth);
            Vector3 p = transform.position;
            transform.position = p + normaleMuro * (dietro - Vector3.Dot(p - puntoMuro, normaleMuro));
        }

        /// Quanto di una salita di <paramref name="alto"/> metri il muro concede davvero.
        public float SalitaPossibile(float alto)
        {
            if (!attached || alto <= 0f) return 0f;
            Vector3 cima = transform.position + Vector3.up * (capsula.height * Size);
            if (Physics.Raycast(cima, Vector3.up, out RaycastHit soffitto, alto, Maschera, QueryTriggerInteraction.Ignore))
                alto = Mathf.Max(0f, soffitto.distance - 0.02f);
            float fatto = 0f;
            for (float s = 0.05f; s < alto + 0.05f; s += 0.05f)
            {
                float su = Mathf.Min(s, alto);
                if (!MuroDietro(transform.position + Vector3.up * su)) break;
                fatto = su;
            }
            return fatto;
        }

        public RemoteState CaptureState()
        {
            return new RemoteState
            {
                Moving = moving, Backward = backward, HorizontalSpeed = horizontalSpeed,
                Grounded = grounded, VerticalVelocity = VerticalVelocity, Frozen = Frozen,
                Attached = attached, WallRoll = WallRoll, WallDepth = WallDepth
            };
        }

        /// Sugli altri giocatori: lo stato ricevuto, per la posa e la camera.
        public void ApplyRemoteState(RemoteState state)
        {
            moving = state.Moving;
            backward = state.Backward;
            horizontalSpeed = state.HorizontalSpeed;
            grounded = state.Grounded;
            vy = state.VerticalVelocity;
            Frozen = state.Frozen;
            attached = state.Attached;
            WallRoll = state.WallRoll;
            WallDepth = state.WallDepth;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || capsula == null || !capsula.enabled) return;

            bool tasti = InputEnabled && !GuidaDaCodice;
            if (FreezeKeyEnabled && !GuidaDaCodice && GameInput.KeyDown(Key.Q)) ToggleFreeze();
            if (tasti)
            {
                if (GameInput.JumpPressed) RequestJump();
                if (GameInput.ProneTogglePressed) ToggleProne();
                SceltaTaglia();
            }
            // Senza più il permesso (il fucile riposto) ci si rialza.
            if (Prone && CanGoProne != null && !CanGoProne()) pose.SetPose(PlayerPose.Standing);

            Vector3 voluto = Vector3.zero;
            bool corsa = false;
            if (GuidaDaCodice)
            {
                voluto = Vector3.ClampMagnitude(new Vector3(DirezioneGuida.x, 0f, DirezioneGuida.z), 1f);
                corsa = CorsaGuida;
            }
            else if (tasti)
            {
                Vector2 m = GameInput.Move;
                float yaw = CameraRig != null ? CameraRig.Yaw : transform.eulerAngles.y;
                voluto = Quaternion.Euler(0f, yaw, 0f) * new Vector3(m.x, 0f, m.y);
                corsa = GameInput.SprintHeld;
            }
            saltoRichiesto -= dt;

            if (InAttesaMappa || Frozen)
            {
                if (Frozen && attached)
                    SulMuro(GuidaDaCodice ? MuroGuida : tasti ? GameInput.Move : Vector2.zero, dt);
                orizzontale = Vector3.zero;
                vy = 0f;
                moving = backward = false;
                horizontalSpeed = 0f;
                return;
            }
            if (scavalcando)
            {
                Scavalca(dt);
                return;
            }
            Cammina(voluto, corsa, dt);
        }

        private void Cammina(Vector3 voluto, bool corsa, float dt)
        {
            float velocita = Prone ? crawlSpeed : corsa ? sprintSpeed : walkSpeed;
            Vector3 desiderata = voluto * velocita;
            // Le sagome del corpo (braccia e gambe della posa) spingono fuori dagli oggetti,
            // e non si cammina contro i lati che già spingono.
            Vector3 spinta = contorno != null
                ? contorno.Spinta(transform.position, capsula.stepOffset, Maschera, contro, 2f * dt)
                : Vector3.zero;
            foreach (Vector3 lato in contro)
            {
                float dentro = Vector3.Dot(desiderata, lato);
                if (dentro < 0f) desiderata -= lato * dentro;
            }
            orizzontale = Vector3.MoveTowards(orizzontale, desiderata, (grounded ? 60f : 12f) * dt);

            if (grounded && vy < 0f) vy = -1f;
            if (saltoRichiesto > 0f && grounded && !Prone)
            {
                vy = Mathf.Sqrt(2f * gravity * jumpHeight);
                grounded = false;
                saltoRichiesto = 0f;
            }
            vy -= gravity * dt;

            Vector3 prima = transform.position;
            CollisionFlags flags = capsula.Move((orizzontale + Vector3.up * vy) * dt + spinta);
            grounded = capsula.isGrounded;
            if (grounded)
            {
                pavimento = transform.position.y;
                if (vy < 0f) vy = -1f;
            }
            if ((flags & CollisionFlags.Above) != 0 && vy > 0f) vy = 0f;

            Vector3 fatto = transform.position - prima;
            fatto.y = 0f;
            horizontalSpeed = fatto.magnitude / dt;
            moving = voluto.sqrMagnitude > 0.01f && horizontalSpeed > 0.1f;

            // In prima persona il corpo guarda dove guarda la camera e può andare all'indietro;
            // altrimenti si gira verso dove va.
            if (CameraRig != null && CameraRig.IsFirstPerson && !GuidaDaCodice)
                transform.rotation = Quaternion.Euler(0f, CameraRig.Yaw, 0f);
            else if (voluto.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(voluto), turnSpeed * dt);
            backward = moving && Vector3.Dot(orizzontale, transform.forward) < -0.1f * orizzontale.magnitude;

            if ((flags & CollisionFlags.Sides) != 0 && voluto.sqrMagnitude > 0.25f && !Prone)
                ProvaScavalco(voluto);
        }

        /// Contro un muretto: se Scavalco trova dove salire, si sale e si passa.
        private void ProvaScavalco(Vector3 verso)
        {
            float salitaRestante = vy > 0f ? vy * vy / (2f * gravity) : 0f;
            if (!Scavalco.Cerca(transform.position, verso, capsula.radius * Size, capsula.height * Size,
                    capsula.stepOffset, pavimento, salitaRestante, Maschera, out Scavalco.Strada strada))
                return;
            scavalcando = true;
            scavalcoSu = strada.Su;
            ArrivoScavalco = strada.Arrivo;
            orizzontale = Vector3.zero;
            vy = 0f;
        }

        /// Prima in su fino alla cima, poi avanti fino all'arrivo.
        private void Scavalca(float dt)
        {
            Vector3 p = transform.position;
            Vector3 arrivo = ArrivoScavalco.Value;
            Vector3 meta = p.y < scavalcoSu.y - 0.001f ? new Vector3(p.x, scavalcoSu.y, p.z) : arrivo;
            transform.position = Vector3.MoveTowards(p, meta, VelocitaScavalco * dt);
            horizontalSpeed = new Vector3(transform.position.x - p.x, 0f, transform.position.z - p.z).magnitude / dt;
            moving = true;
            if ((transform.position - arrivo).sqrMagnitude < 1e-6f)
            {
                FineScavalco();
                grounded = false;
            }
        }

        private void FineScavalco()
        {
            scavalcando = false;
            ArrivoScavalco = null;
        }

        /// Un muro alle spalle, abbastanza vicino e dritto: ci si gira con la schiena contro.
        private void Attacca()
        {
            Vector3 indietro = -new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
            Vector3 centro = transform.position + Vector3.up * (capsula.height * Size * 0.5f);
            float portata = capsula.radius * Size + capsula.skinWidth + (BodyHalfDepth + PresaMuro) * Size;
            if (indietro == Vector3.zero
                || !Physics.Raycast(centro, indietro, out RaycastHit muro, portata, Maschera, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(muro.normal.y) > MaxNormaleMuroY)
                return;
            attached = true;
            puntoMuro = muro.point;
            normaleMuro = new Vector3(muro.normal.x, 0f, muro.normal.z).normalized;
            baseMuro = transform.position.y;
            WallRoll = 0f;
            WallDepth = 0f;
            transform.rotation = Quaternion.LookRotation(normaleMuro);
            RiappoggiaAlMuro();
        }

        private void Stacca()
        {
            attached = false;
            WallRoll = 0f;
            WallDepth = 0f;
        }

        /// Di lato e in su lungo il muro, finché il muro c'è e non sotto il punto di partenza.
        private void SulMuro(Vector2 guida, float dt)
        {
            if (guida.sqrMagnitude < 0.0001f) return;
            guida = Vector2.ClampMagnitude(guida, 1f);
            // Di lato come sullo schermo: verso la destra della camera, come quando si cammina.
            Vector3 lato = transform.right;
            if (CameraRig != null && Vector3.Dot(Quaternion.Euler(0f, CameraRig.Yaw, 0f) * Vector3.right, lato) < 0f) lato = -lato;
            Vector3 nuovo = transform.position
                + (lato * guida.x + Vector3.up * guida.y) * (climbSpeed * dt);
            nuovo.y = Mathf.Max(nuovo.y, baseMuro);
            float alto = capsula.height * Size;
            if (nuovo.y > transform.position.y && Physics.Raycast(transform.position + Vector3.up * alto, Vector3.up,
                    nuovo.y - transform.position.y + 0.02f, Maschera, QueryTriggerInteraction.Ignore))
                return;
            if (MuroDietro(nuovo)) transform.position = nuovo;
        }

        /// Il muro sta dietro al corpo posato in quel punto, a metà altezza e in cima.
        private bool MuroDietro(Vector3 piedi)
        {
            float alto = capsula.height * Size;
            float lungo = BodyHalfDepth * Size + 0.1f;
            return Physics.Raycast(piedi + Vector3.up * (alto * 0.5f), -normaleMuro, lungo, Maschera, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(piedi + Vector3.up * (alto * 0.95f), -normaleMuro, lungo, Maschera, QueryTriggerInteraction.Ignore);
        }

        /// Tasti - e +: la taglia più piccola o più grande, se il permesso c'è.
        private void SceltaTaglia()
        {
            int verso = GameInput.KeyDown(Key.Equals) ? 1 : GameInput.KeyDown(Key.Minus) ? -1 : 0;
            if (verso == 0 || (CanChangeSize != null && !CanChangeSize())) return;
            float scelta = Sizes[Mathf.Clamp(Array.IndexOf(Sizes, Size) + verso, 0, Sizes.Length - 1)];
            if (scelta == Size) return;
            ApplySize(scelta);
            BrowserStorage.SetFloat(SizePrefsKey, scelta);
            SizeChanged?.Invoke(scelta);
        }
    }
}
