/*
 * Keeps a float clamped to [min, max] in step with an InputField's text, and lets the user change
 * it by typing or by dragging horizontally. Create builds the background, outline, text and
 * InputField, sets up the controller and hooks OnEndEdit. Parsed input and drag steps both go
 * through SetAndNotify, which clamps the value, reformats the text and raises ValueChanged. The
 * Value setter also clamps and reformats, but it raises no event. Update drops the EventSystem
 * selection once editing has ended and focus is gone, and it tints the outline while the field is
 * focused or being dragged.
 */
using System;
using System.Globalization;
using PaintHide.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Campo a valore numerico: si scrive il valore su tastiera, oppure si
    /// trascina in orizzontale per cambiarlo a scatti, anche su telefono.
    /// <c>multiplicative</c> fa cambiare il valore in proporzione a sé stesso
    /// (esponenziale) invece che di un passo fisso.
    /// </summary>
    public class CampoNumerico : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public static readonly Color FieldColor = new Color(0.03f, 0.03f, 0.03f, 1f);
        public static readonly Color FieldOutline = new Color(1f, 1f, 1f, 0.14f);
        public static readonly Color FieldText = new Color(0.86f, 0.86f, 0.86f, 1f);

        /// <summary>
        /// Raised only from SetAndNotify, after a drag step or an accepted edit, with the clamped
        /// value; assigning Value from code does not raise it.
        /// </summary>
        public event Action<float> ValueChanged;

        private float min;
        private float max;
        private int decimals;
        /// <summary>
        /// Drag sensitivity per pixel of horizontal movement: added directly in linear mode, used
        /// as the exponent rate in multiplicative mode.
        /// </summary>
        private float dragPerPixel;
        private bool multiplicative;
        private float value;
        private InputField field;
        private Image outline;
        /// <summary>
        /// True only between OnBeginDrag and OnEndDrag for a drag that started while the field was
        /// unfocused; it gates OnDrag and lights the outline.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// Set by OnEndEdit so that Update clears the EventSystem selection once the field has lost
        /// focus.
        /// </summary>
        private bool deselectPending;

        public float Value
        {
            get { return value; }
            set
            {
                float clamped = Mathf.Clamp(value, min, max);
                // The early return skips a redundant write only when the text already holds
                // something, so an empty field is refilled even if the value has not changed.
                if (Mathf.Approximately(clamped, this.value) && field.text.Length > 0)
                {
                    return;
                }
                this.value = clamped;
                // While the user is typing, the text is left alone so an outside update does not
                // overwrite their input; the stored value still changes.
                if (!field.isFocused)
                {
                    field.text = Format(this.value);
                }
            }
        }

        /// <summary>Campo che occupa il proprio rettangolo: niente RectTransform
        /// di contorno, così il layout lo dimensiona normalmente.</summary>
        public static CampoNumerico Create(string name, Transform parent, float min, float max, int decimals,
                                           float dragPerPixel, bool multiplicative = false)
        {
            Image background = UiFactory.CreateImage(name, parent, UiSprites.RoundedRect, FieldColor, 5f, true);
            Image bordo = UiFactory.CreateImage("Bordo", background.transform, UiSprites.RoundedOutline, FieldOutline, 5f, false);
            UiFactory.Stretch(bordo.rectTransform);

            RectTransform textRoot = UiFactory.CreateRect("Testo", background.transform);
            UiFactory.Stretch(textRoot);
            Text text = UiFactory.CreateText("Valore", textRoot, "", 15, FieldText, TextAnchor.MiddleLeft);
            UiFactory.Stretch(text.rectTransform, 0f);
            text.rectTransform.offsetMin = new Vector2(8f, 0f);
            text.rectTransform.offsetMax = new Vector2(-6f, 0f);
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;

            // The InputField sits on the inner text rect, while the click and drag handlers are on
            // the background that carries this component.
            InputField inputField = textRoot.gameObject.AddComponent<InputField>();
            inputField.textComponent = text;
            inputField.lineType = InputField.LineType.SingleLine;
            inputField.contentType = InputField.ContentType.Standard;
            inputField.characterLimit = 12;
            inputField.caretColor = UiTheme.Accent;
            inputField.selectionColor = UiTheme.AccentSoft;

            CampoNumerico controller = background.gameObject.AddComponent<CampoNumerico>();
            controller.field = inputField;
            controller.outline = bordo;
            controller.min = min;
            controller.max = max;
            controller.decimals = decimals;
            controller.dragPerPixel = dragPerPixel;
            controller.multiplicative = multiplicative;
            controller.value = min;
            // Format reads decimals, so this must come after the fields are assigned; the field
            // opens at min with matching text.
            inputField.text = controller.Format(min);
            inputField.onEndEdit.AddListener(controller.OnEndEdit);
            return controller;
        }

        private void Update()
        {
            if (deselectPending && !field.isFocused)
            {
                deselectPending = false;
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == field.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }

            Color wanted = field.isFocused || dragging ? UiTheme.Accent : FieldOutline;
            if (outline.color != wanted)
            {
                outline.color = wanted;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A release that ends a drag is ignored, so dragging to change the value does not also
            // open the field for typing.
            if (eventData.button != PointerEventData.InputButton.Left || eventData.dragging)
            {
                return;
            }
            field.Select();
            field.ActivateInputField();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // No drag starts while the field is being edited, so selecting text with the mouse
            // does not change the value.
            if (eventData.button != PointerEventData.InputButton.Left || field.isFocused)
            {
                return;
            }
            dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging)
            {
                return;
            }
            // Example: with dragPerPixel 0.01 and a 10-pixel delta, linear mode adds 0.1, while
            // multiplicative mode multiplies by e^0.1 (about 1.105), so 2 becomes about 2.21. In
            // multiplicative mode a value of 0 stays 0.
            float horizontal = eventData.delta.x;
            float next = multiplicative
                ? value * Mathf.Exp(horizontal * dragPerPixel)
                : value + horizontal * dragPerPixel;
            SetAndNotify(next);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            dragging = false;
        }

        private void OnEndEdit(string text)
        {
            float parsed;
            // A cancelled edit or unparsable text restores the last accepted value's text instead
            // of changing the value.
            if (!field.wasCanceled && TryParse(text, out parsed))
            {
                SetAndNotify(parsed);
            }
            else
            {
                field.text = Format(value);
            }
            deselectPending = true;
        }

        private void SetAndNotify(float next)
        {
            // Out-of-range typed or dragged values stop at the bounds, and the event fires even
            // when the clamped value equals the previous one.
            value = Mathf.Clamp(next, min, max);
            field.text = Format(value);
            if (ValueChanged != null)
            {
                ValueChanged(value);
            }
        }

        private string Format(float number)
        {
            // Example: decimals 2 gives the format "F2", so 9.8 is shown as 9.80 with
            // Lingua.Cultura's separator.
            return number.ToString("F" + decimals, Lingua.Cultura);
        }

        /// <summary>"9.8", "9,8", "10" — accetta sia il punto sia la virgola.</summary>
        private static bool TryParse(string text, out float number)
        {
            // Commas become dots before an invariant-culture parse, so "9,8" and "9.8" both give
            // 9.8, while "1,000" reads as 1.
            string normalized = text.Trim().Replace(',', '.');
            return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
