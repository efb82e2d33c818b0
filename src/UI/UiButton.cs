using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Pulsante con risposta visiva morbida: si abbassa sotto il dito, si ingrandisce e
    /// cambia colore al passaggio e conferma con un flash pastello che svanisce in frazioni di
    /// secondo. Niente animatori: reagisce in Update, indipendente dal tempo di gioco.
    /// </summary>
    public class UiButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public Image Background { get; set; }
        public Image Outline { get; set; }

        /// <summary>
        /// Stato «attivo»: colore e contorno pastello.
        /// </summary>
        public bool Active { get; set; }
        public bool Hovered => hovered;

        /// <summary>Se falso, il colore di sfondo resta di chi ha creato il pulsante.</summary>
        public bool ManageColors { get; set; } = true;
        public float HoverScale { get; set; } = 1.05f;
        public Color NormalColor { get; set; } = UiTheme.Button;
        public Color HoverColor { get; set; } = UiTheme.ButtonHover;
        public Color ActiveColor { get; set; } = UiTheme.AccentFill;

        public event Action Clicked;

        private bool hovered;
        private bool pressed;
        private float flash;

        /// <summary>Conferma visiva di un'azione riuscita.</summary>
        public void Flash() => flash = 1f;

        /// <summary>
        /// Reset on disable, since a button hidden under the finger never gets exit or up events
        /// and would come back shrunk or tinted.
        /// </summary>
        private void OnDisable()
        {
            hovered = false;
            pressed = false;
            flash = 0f;
            transform.localScale = Vector3.one;
        }

        private void Update()
        {
            // Unscaled time keeps the animation running even when the game's time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // Exponential smoothing independent of frame rate: at 60 fps about 26% of the gap
            // closes each frame.
            float smoothing = 1f - Mathf.Exp(-18f * dt);
            // The flash falls from 1 to 0 in a quarter of a second.
            flash = Mathf.MoveTowards(flash, 0f, dt * 4f);

            // Scala: premuto, sotto al mouse o libero.
            float target = pressed ? 0.92f : hovered ? HoverScale : 1f;
            target -= flash * 0.06f; // impercettibile «tuffo» a conferma
            float scale = Mathf.Lerp(transform.localScale.x, target, smoothing);
            transform.localScale = new Vector3(scale, scale, 1f);

            if (ManageColors && Background != null)
            {
                Color idle = Active ? ActiveColor : (hovered ? HoverColor : NormalColor);
                Color want = Color.Lerp(idle, UiTheme.AccentFill, flash);
                Background.color = Color.Lerp(Background.color, want, smoothing);
            }
            if (Outline != null)
            {
                Color want = (Active || flash > 0.01f) ? UiTheme.Accent
                    : hovered ? UiTheme.OutlineHover : UiTheme.Outline;
                Outline.color = Color.Lerp(Outline.color, want, smoothing);
            }
        }

        public void OnPointerEnter(PointerEventData eventData) => hovered = true;
        public void OnPointerExit(PointerEventData eventData) => hovered = false;

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the left button presses; a touch reports as left.
            if (eventData.button == PointerEventData.InputButton.Left) pressed = true;
        }

        /// <summary>
        /// Released on any button, so a press can never stick.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData) => pressed = false;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Clicked?.Invoke();
        }
    }
}
