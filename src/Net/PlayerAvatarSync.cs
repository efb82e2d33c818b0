/*
 * Publishes and applies the avatar state that other players see, through Mirror SyncVars. Each
 * frame, Update picks a side: the owner, or the server while GuidatoDalServer is set, runs Capture
 * to copy movement, pose and camera look into the SyncVars with reduced precision. Every other
 * instance runs Apply, which sanitizes those values and feeds them to PlayerController and
 * PlayerPose. ImpostaSguardo lets the server set the look direction directly while it drives the
 * avatar.
 */
using Mirror;
using PaintHide.Player;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Stato osservato dagli altri giocatori: lo stesso stato che alimenta il
    /// ramo ALTRI nella regia degli avatar.
    /// </summary>
    public class PlayerAvatarSync : NetworkBehaviour
    {
        private const int PosaFalchetto = 28;

        [SerializeField] private PlayerController movement;
        [SerializeField] private PlayerPose pose;

        /// <summary>
        /// Rebuilds a direction from the packed angles, so yaw has 2-degree resolution: a stored
        /// lookYaw2 of 135 gives a yaw of 270.
        /// </summary>
        public Vector3 LookDirection => Quaternion.Euler(lookPitch, lookYaw2 * 2f, 0f) * Vector3.forward;
        public int PosaRicevuta => poseIndex;
        public int SguardoYaw2 => lookYaw2;
        public int SguardoPitch => lookPitch;
        public bool GuidatoDalServer { get; set; }

        public void ImpostaSguardo(Vector3 direzione)
        {
            // A near-zero vector has no usable rotation, so the previous look is kept.
            if (!GuidatoDalServer || direzione.sqrMagnitude < 0.000001f) return;
            // Same packing as in Capture, with eulerAngles.x (0..360) first mapped to a signed
            // pitch: 350 becomes -10.
            Vector3 a = Quaternion.LookRotation(direzione).eulerAngles; lookYaw2=(byte)(Mathf.RoundToInt(Mathf.Repeat(a.y,360f)/2f)%180);float p=a.x>180f?a.x-360f:a.x;lookPitch=(sbyte)Mathf.Clamp(Mathf.RoundToInt(p),-89,89);
        }

        [SyncVar] private byte poseIndex;
        [SyncVar] private bool moving;
        [SyncVar] private bool backward;
        [SyncVar] private float horizontalSpeed;
        [SyncVar] private bool grounded = true;
        [SyncVar] private float verticalVelocity;
        [SyncVar] private bool frozen;
        [SyncVar] private bool attached;
        [SyncVar] private float wallRoll;
        [SyncVar] private float wallDepth;
        /// <summary>
        /// Yaw divided by two so it fits 0..179 in a byte.
        /// </summary>
        [SyncVar] private byte lookYaw2;
        [SyncVar] private sbyte lookPitch;

        private PlayerNetwork player;

        private void Update()
        {
            // Il proprietario, o il server quando guida l'avatar, pubblica lo
            // stato; gli altri lo applicano.
            if (isOwned || GuidatoDalServer) Capture(); else Apply();
        }

        private void Capture()
        {
            PlayerController.RemoteState state = movement.CaptureState();

            poseIndex = (byte)pose.CurrentPose;
            moving = state.Moving;
            backward = state.Backward;
            // Quantized to steps of 0.05, 0.1 and 0.5, so tiny fluctuations do not change the
            // SyncVar.
            horizontalSpeed = Mathf.Round(state.HorizontalSpeed * 20f) / 20f;
            grounded = state.Grounded;
            verticalVelocity = Mathf.Round(state.VerticalVelocity * 10f) / 10f;
            frozen = state.Frozen;
            attached = state.Attached;
            wallRoll = Mathf.Round(state.WallRoll * 2f) / 2f;
            wallDepth = state.WallDepth;

            PlayerCamera camera = movement.CameraRig;
            // Look is only sampled while the camera follows this avatar; otherwise the last values
            // stay.
            if (camera != null && camera.Target == transform)
            {
                // The % 180 wraps the top end: yaw 359 gives 179.5, which rounds to 180 and
                // becomes 0.
                lookYaw2 = (byte)(Mathf.RoundToInt(Mathf.Repeat(camera.Yaw, 360f) / 2f) % 180);
                lookPitch = (sbyte)Mathf.Clamp(Mathf.RoundToInt(camera.Pitch), -89, 89);
            }
        }

        private void Apply()
        {
            movement.ApplyRemoteState(new PlayerController.RemoteState
            {
                Moving = moving,
                Backward = backward,
                HorizontalSpeed = Numero(horizontalSpeed, 50f),
                Grounded = grounded,
                VerticalVelocity = Numero(verticalVelocity, 100f),
                Frozen = frozen,
                Attached = attached,
                WallRoll = Numero(wallRoll, 360f),
                WallDepth = Mathf.Clamp01(Numero(wallDepth, 1f))
            });

            int posa = poseIndex;
            // Pose 28 falls back to pose 0 unless PuoStareATerra allows it.
            if (posa == PosaFalchetto && !PuoStareATerra()) posa = 0;
            if (pose.CurrentPose != posa) pose.SetPose(posa);
        }

        private static float Numero(float valore, float massimo)
        {
            // NaN or infinity becomes 0; anything else is clamped to ±massimo.
            return float.IsNaN(valore) || float.IsInfinity(valore) ? 0f : Mathf.Clamp(valore, -massimo, massimo);
        }

        /// <summary>
        /// La posa del falchetto è ammessa solo al cacciatore o in pratica,
        /// oppure quando il giocatore non è noto.
        /// </summary>
        private bool PuoStareATerra()
        {
            // The lookup is cached after the first success; if no PlayerNetwork is found, the pose
            // is allowed.
            if (player == null) player = GetComponent<PlayerNetwork>();
            return player == null || player.IsHunter || player.Practicing;
        }
    }
}
