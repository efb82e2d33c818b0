using PaintHide.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PaintHide.UI
{
    // Piccolo fumetto con la spiegazione di un controllo. Basta allegarlo al
    // pulsante: non serve fare nient'altro. Il riquadro vive in cima a tutti
    // gli altri livelli del Canvas, cosi' non viene coperto dai bottoni vicini;
    // il testo passa da Lingua.Aggiorna ogni volta che il fumetto compare,
    // quindi segue sempre la lingua attuale.
    public class Suggerimento : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// One box, label and owner shared by every Suggerimento, so only one bubble is visible at
        /// a time and each hover reuses it.
        /// </summary>
        private static RectTransform box;
        private static Text label;
        private static Suggerimento shown;

        public string Testo { get; set; }

        public static Suggerimento Aggiungi(Component target, string testo)
        {
            Suggerimento s = target.gameObject.AddComponent<Suggerimento>();
            s.Testo = testo;
            return s;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(Testo)) return;
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;

            EnsureBox(canvas.rootCanvas.transform);
            label.text = Lingua.Aggiorna(Testo);
            // Width fits the unwrapped text plus 20 of padding; height is fixed at 30, so a
            // 100-wide text gives a 120x30 box.
            box.sizeDelta = new Vector2(label.preferredWidth + 20, 30);
            // Moving it to the last sibling draws it above everything else under the root canvas.
            box.SetAsLastSibling();
            box.gameObject.SetActive(true);
            shown = this;
            Follow();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Hide();
        }

        private void OnDisable()
        {
            // Se la finestra si chiude sotto il mouse non deve restare a mezz'aria.
            Hide();
        }

        private void Update()
        {
            if (shown == this) Follow();
        }

        private void Hide()
        {
            // Only the owner may hide the bubble, so leaving a control after another one has taken
            // it over does nothing.
            if (shown != this) return;
            shown = null;
            if (box != null) box.gameObject.SetActive(false);
        }

        private static void Follow()
        {
            RectTransform root = (RectTransform)box.parent;
            Vector2 p;
            // The null camera matches a Screen Space Overlay canvas; on failure the box stays
            // where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root,
                    GameInput.PointerPosition, null, out p)) return;

            // Sotto e un poco a destra del cursore, tenendo conto dello schermo.
            Rect area = root.rect;
            Vector2 size = box.sizeDelta;
            // The pivot is top-left, so x is capped at the right edge minus width and y kept at
            // least a height above the bottom, each with a 4 margin.
            float x = Mathf.Min(p.x + 16, area.xMax - size.x - 4);
            float y = Mathf.Max(p.y - 22, area.yMin + size.y + 4);
            box.anchoredPosition = new Vector2(x, y);
        }

        private static void EnsureBox(Transform root)
        {
            // The box is rebuilt only when the root canvas changes; otherwise it is kept and just
            // refilled.
            if (box != null && box.parent == root) return;
            if (box != null) Destroy(box.gameObject);

            Image bg = UiFactory.CreateImage("Suggerimento", root, UiSprites.RoundedRect,
                new Color(0.05f, 0.05f, 0.06f, 0.95f), 3);
            box = bg.rectTransform;
            box.anchorMin = new Vector2(0.5f, 0.5f);
            box.anchorMax = new Vector2(0.5f, 0.5f);
            box.pivot = new Vector2(0f, 1f);

            Image border = UiFactory.CreateImage("Bordo", bg.transform, UiSprites.RoundedOutline,
                UiTheme.OutlineHover, 3);
            UiFactory.Stretch(border.rectTransform);

            label = UiFactory.CreateText("Testo", bg.transform, "", 15, UiTheme.Text,
                TextAnchor.MiddleCenter);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Stretch(label.rectTransform);

            box.gameObject.SetActive(false);
        }
    }
}
