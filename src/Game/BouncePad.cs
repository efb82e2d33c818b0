using Mirror;
using PaintHide.Net;
using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Bounce pad: whoever steps into the zone is thrown up about 7 m through
    /// PlayerController.Launch. The membrane squashes and the trap lid springs up with its
    /// coil. The server launches the bots.
    /// </summary>
    public class BouncePad : MonoBehaviour
    {
        [Tooltip("Velocità verso l'alto (m/s): con la gravità del gioco (14,3 m/s²) 13,9 m/s portano a quasi 7 m.")]
        [SerializeField] private float launchSpeed = 13.9f;
        [Tooltip("Zona appena sopra il telo (o il coperchio).")]
        [SerializeField] private BoxCollider zone;
        [Tooltip("Il telo, che si schiaccia a ogni lancio (molla del tempio).")]
        [SerializeField] private Transform membrane;
        [Tooltip("Il coperchio della trappola, che schizza su allo scatto.")]
        [SerializeField] private Transform coperchio;
        [Tooltip("La molla a spirale (alta 1 nella sua scala Y), dalla base al coperchio.")]
        [SerializeField] private Transform spirale;
        [Tooltip("Quanto sale il coperchio allo scatto (m).")]
        [SerializeField] private float corsa = 0.9f;
        [Tooltip("Lunghezza della spirale a riposo (schiacciata dentro il coperchio).")]
        [SerializeField] private float spiraleRiposo = 0.04f;
        private Vector3 membraneScale;
        private Vector3 coperchioRiposo;
        private Vector3 spiraleScala;
        private float lastLaunch = -10f;
        private float scatto = -10f;
        private readonly System.Collections.Generic.Dictionary<PlayerNetwork, float> lanciBot =
            new System.Collections.Generic.Dictionary<PlayerNetwork, float>();
        private void Awake()
        {
            if (membrane != null)
                membraneScale = membrane.localScale;
            if (coperchio != null)
                coperchioRiposo = coperchio.localPosition;
            if (spirale != null)
                spiraleScala = spirale.localScale;
        }

        private void Update()
        {
            AnimateMembrane();
            Scatta();
            AnimaTrappola();
            if (NetworkServer.active)
                LanciaBot();
            var local = PlayerNetwork.Local;
            if (local == null || zone == null || !local.Movement.enabled)
                return;
            // 0.4 s cooldown, so one stay in the zone doesn't launch the player again every frame.
            if (Time.time - lastLaunch < 0.4f)
                return;
            // The point 0.05 above the feet is tested, so standing exactly on the zone's bottom
            // face still counts.
            if (!zone.bounds.Contains(local.transform.position + Vector3.up * 0.05f))
                return;
            if (local.Movement.Launch(launchSpeed))
            {
                lastLaunch = Time.time;
                // The lid springs on a launch only if it hasn't sprung in the last 0.6 s, so a
                // running spring isn't restarted.
                if (Time.time - scatto > 0.6f)
                    scatto = Time.time;
            }
        }

        /// <summary>
        /// Solo il server lancia i bot che stanno nella zona, ognuno al più una volta ogni 0,4 s.
        /// Quando la tabella dei lanci cresce, i bot scomparsi ne escono.
        /// </summary>
        private void LanciaBot()
        {
            if (zone == null)
                return;
            // Entries for destroyed bots (Unity-null) are removed only once the table exceeds 48,
            // and through a copy of the keys, because the dictionary can't change while it is
            // enumerated.
            if (lanciBot.Count > 48)
            {
                foreach (var uscito in new System.Collections.Generic.List<PlayerNetwork>(lanciBot.Keys))
                    if (uscito == null)
                        lanciBot.Remove(uscito);
            }
            var area = zone.bounds;
            foreach (var bot in PlayerNetwork.All)
            {
                if (bot == null || !bot.IsBot
                    || !area.Contains(bot.transform.position + Vector3.up * 0.05f))
                    continue;
                // Per-bot cooldown of 0.4 s, the same as the local player's.
                if (lanciBot.TryGetValue(bot, out float prima) && Time.time - prima < 0.4f)
                    continue;
                if (bot.Movement.Launch(launchSpeed))
                    lanciBot[bot] = Time.time;
            }
        }

        /// <summary>
        /// La membrana si schiaccia e rimbalza a ogni lancio (molla del tempio),
        /// e torna liscia da sola: solo la scala.
        /// </summary>
        private void AnimateMembrane()
        {
            if (membrane == null)
                return;
            float sec = Time.time - lastLaunch;
            // Damped oscillation: 45% squash at the start, decaying at e^(-6t), cut off after 0.8
            // s.
            float rimbalzo = sec < 0.8f ? Mathf.Exp(-sec * 6f) * Mathf.Cos(sec * 22f) * 0.45f : 0f;
            membrane.localScale = new Vector3(membraneScale.x, membraneScale.y * (1f - rimbalzo), membraneScale.z);
        }

        /// <summary>
        /// Scatto della trappola quando un altro giocatore è nella zona (il giocatore locale lo
        /// innesca col lancio): il coperchio parte su di scatto, oscilla e ricade (Alzata).
        /// Al più uno al secondo.
        /// </summary>
        private void Scatta()
        {
            // At most one spring per second, and it isn't restarted while it is still running.
            if (coperchio == null || zone == null || Time.time - scatto < 1f)
                return;
            var area = zone.bounds;
            foreach (var player in PlayerNetwork.All)
            {
                // The local player is skipped; its spring starts from its own launch in Update.
                if (player == null || player == PlayerNetwork.Local
                    || !area.Contains(player.transform.position + Vector3.up * 0.05f))
                    continue;
                scatto = Time.time;
                break;
            }
        }

        private void AnimaTrappola()
        {
            if (coperchio == null)
                return;
            float su = Alzata(Time.time - scatto) * corsa;
            coperchio.localPosition = coperchioRiposo + Vector3.up * su;
            if (spirale != null)
                spirale.localScale = new Vector3(spiraleScala.x, spiraleRiposo + su, spiraleScala.z);
        }

        public static float Alzata(float t)
        {
            if (t < 0 || t > 1.2f)
                return 0;
            // 0 to 0.06 s: quadratic ease-out up to full height.
            if (t < 0.06f)
            {
                float a = 1f - t / 0.06f;
                return 1f - a * a;
            }
            // Until 0.45 s: wobble of up to 12% around the top.
            if (t < 0.45f)
                return 1f + 0.12f * Mathf.Exp(-(t - 0.06f) * 9f) * Mathf.Sin((t - 0.06f) * 32f);
            // Until 0.9 s: smooth fall back to rest.
            if (t < 0.9f)
                return 1f - Mathf.SmoothStep(0, 1, (t - 0.45f) / 0.45f);
            // Until 1.2 s: small bounces of up to 5%. Outside 0 to 1.2 s the lid is at rest.
            return 0.05f * Mathf.Exp(-(t - 0.9f) * 12f) * Mathf.Abs(Mathf.Sin((t - 0.9f) * 20f));
        }
        /// <summary>Per l'anteprima: mostra lo scatto al tempo t, senza aspettare il tempo del gioco.</summary>
        public void MostraScatto(float t)
        {
            if (coperchio == null)
                return;
            // Outside play, Awake may not have run. Rest values that are all zero are taken as not
            // yet read.
            if (coperchioRiposo == Vector3.zero && spiraleScala == Vector3.zero)
                Awake();
            // Backdates the spring so that AnimaTrappola shows time t.
            scatto = Time.time - t;
            AnimaTrappola();
        }

        /// <summary>Torna a riposo.</summary>
        public void Riposo()
        {
            if (coperchio == null)
                return;
            coperchio.localPosition = coperchioRiposo;
            if (spirale != null)
                spirale.localScale = new Vector3(spiraleScala.x, spiraleRiposo, spiraleScala.z);
        }
    }
}
