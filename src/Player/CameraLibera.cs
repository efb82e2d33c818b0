using PaintHide.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PaintHide.Player
{
    /// <summary>
    /// Un osservatore che vola libero per la stanza. Finché vola spegne la
    /// camera del personaggio sullo stesso oggetto e gliela ridà quando si
    /// ferma (anche quando il componente viene spento); non si allontana più
    /// di <see cref="MaxDistance"/> dal centro che gli si dà.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class CameraLibera : MonoBehaviour
    {
        public const float MaxDistance = 120f;

        [Tooltip("Metri al secondo in volo.")]
        [SerializeField] float speed = 6f;
        [Tooltip("Metri al secondo tenendo Shift (o il joystick spinto fino in fondo).")]
        [SerializeField] float fastSpeed = 18f;
        [SerializeField] float sensitivity = 0.12f;
        [Tooltip("Gradi per ogni unità di trascinamento del dito (lo schermo del telefono è alto 640 unità).")]
        [SerializeField] float touchSensitivity = 0.2f;

        PlayerCamera rig;
        Vector3 center;
        float yaw, pitch;

        public bool Volando { get; private set; }

        /// <summary>C'è da spostarla, adesso: tastiera o joystick spinti.</summary>
        public static bool MovimentoRichiesto =>
            GameInput.Move.sqrMagnitude > 0.01f || GameInput.KeyHeld(Key.E) || GameInput.KeyHeld(Key.Q);

        void Awake() => rig = GetComponent<PlayerCamera>();

        public void Vola(Vector3 centro)
        {
            center = centro;
            Vector3 e = transform.eulerAngles;
            yaw = e.y;
            // eulerAngles.x comes as 0..360; DeltaAngle brings it into -180..180 so the clamp to
            // ±89 below works, for example 350 becomes -10.
            pitch = Mathf.DeltaAngle(0f, e.x);
            Volando = true;
            // The character camera is off while flying so the two do not both move the transform.
            // Ferma turns it back on.
            if (rig != null) rig.enabled = false;
        }

        public void Ferma()
        {
            // Without a flight in progress nothing is re-enabled, so OnDisable does not turn on a
            // camera that something else had switched off.
            if (!Volando) return;
            Volando = false;
            if (rig != null) rig.enabled = true;
        }

        void OnDisable() => Ferma();

        void Update()
        {
            if (!Volando) return;

            // Mouse look counts only with the cursor locked, so the pointer can move freely over
            // menus without turning the view.
            Vector2 look = Cursor.lockState == CursorLockMode.Locked
                ? GameInput.LookDelta * sensitivity
                : Vector2.zero;
            // lo schermo di un telefono ha 640 unità in altezza: così il
            // trascinamento corre come lì (vedi PlayerCamera.Update)
            look += GameInput.ConsumeTouchLook() / Mathf.Max(0.25f, Screen.height / 640f) * touchSensitivity;
            look *= PlayerCamera.LookSensitivity;
            yaw += look.x;
            // Pitch stops at ±89 so the view never flips over straight up or down.
            pitch = Mathf.Clamp(pitch - look.y, -89f, 89f);
            Quaternion o = Quaternion.Euler(pitch, yaw, 0f);

            Vector2 m = GameInput.Move;
            float su = (GameInput.KeyHeld(Key.E) ? 1f : 0f) - (GameInput.KeyHeld(Key.Q) ? 1f : 0f);
            // The vertical E/Q input is added after rotating the stick input. The sum is clamped
            // to length 1, so diagonal or climbing moves are no faster than straight ones.
            Vector3 spinta = Vector3.ClampMagnitude(o * new Vector3(m.x, 0f, m.y) + Vector3.up * su, 1f);

            float velocita = GameInput.SprintHeld ? fastSpeed : speed;
            Vector3 dove = transform.position + spinta * (velocita * Time.deltaTime);

            Vector3 da = dove - center;
            // The position is pulled back onto a sphere of MaxDistance (120 m) around the centre
            // given to Vola.
            if (da.sqrMagnitude > MaxDistance * MaxDistance) dove = center + da.normalized * MaxDistance;

            transform.SetPositionAndRotation(dove, o);
        }
    }
}
