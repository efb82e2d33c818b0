using PaintHide.Core;
using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Switches the reference resolution of a HUD canvas between the desktop
    /// and the touch control scheme.
    /// </summary>
    [RequireComponent(typeof(CanvasScaler))]
    public class AdaptiveCanvasScaler : MonoBehaviour
    {
        /// <summary>Desktop/keyboard reference: a plain 16:9 screen.</summary>
        public static readonly Vector2 DesktopReference = new Vector2(1600f, 900f);

        /// <summary>Reference height of the touch HUD, matched by height.</summary>
        public const float TouchReferenceHeight = 640f;

        private CanvasScaler scaler;
        private bool applied;
        private bool appliedTouch;

        /// <summary>Applies the reference matching the active control scheme.</summary>
        public void Apply()
        {
            if (scaler == null)
            {
                scaler = GetComponent<CanvasScaler>();
            }
            bool touch = GameInput.TouchMode;
            scaler.referenceResolution = touch
                ? new Vector2(1280f, TouchReferenceHeight)
                : DesktopReference;
            // Touch matches by height only, so the HUD keeps its size on wider phones; desktop
            // blends width and height equally.
            scaler.matchWidthOrHeight = touch ? 1f : 0.5f;
            applied = true;
            appliedTouch = touch;
        }

        private void Update()
        {
            // The first Update applies the reference even if Apply was never called, and it is
            // applied again whenever the control style switches.
            if (!applied || appliedTouch != GameInput.TouchMode)
            {
                Apply();
            }
        }
    }
}
