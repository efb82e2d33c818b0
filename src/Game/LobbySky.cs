using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Imposta il cielo della lobby all'avvio, se è assegnato un materiale.
    /// </summary>
    public class LobbySky : MonoBehaviour
    {
        [SerializeField] private Material sky;

        private void Awake()
        {
            if (sky != null)
            {
                // With no material set, the scene's current skybox stays in place.
                RenderSettings.skybox = sky;
            }
        }
    }
}
