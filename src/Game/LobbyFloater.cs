using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Sospende un oggetto di lobby su una piccola oscillazione: gli anelli e la piastra di
    /// teletrasporto sono corpi statici, quindi galleggiano animando solo il proprio transform.
    /// </summary>
    public class LobbyFloater : MonoBehaviour
    {
        [SerializeField] private float amplitude = 0.35f;
        /// <summary>
        /// This is the period of one full bob in seconds; it must not be zero, or the wave turns
        /// NaN.
        /// </summary>
        [SerializeField] private float period = 5f;
        /// <summary>Gradi al secondo attorno all'asse verticale.</summary>
        [Tooltip("Gradi al secondo attorno all'asse verticale.")]
        [SerializeField] private float spin = 12f;
        [SerializeField] private float phase;

        private Vector3 basePosition;

        public void Configure(float newAmplitude, float newPeriod, float newSpin, float newPhase)
        {
            amplitude = newAmplitude;
            period = newPeriod;
            spin = newSpin;
            phase = newPhase;
        }

        private void Awake()
        {
            // The rest position is captured once; a later reparent or move is overwritten every
            // frame.
            basePosition = transform.localPosition;
        }

        private void Update()
        {
            // The phase lets several floaters bob out of step with each other.
            float wave = Time.time * Mathf.PI * 2f / period + phase;
            transform.localPosition = basePosition + Vector3.up * (Mathf.Sin(wave) * amplitude);
            transform.Rotate(0f, spin * Time.deltaTime, 0f, Space.Self);
        }
    }
}
