using PaintHide.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Area su tutta la schermata (dietro ai bottoni): ogni movimento di un tocco fa
    /// guardare intorno. Solo il primo tocco conta: i tocchi successivi non sporcano la guardata.
    /// </summary>
    public class TouchLookArea : MonoBehaviour, IPointerDownHandler, IInitializePotentialDragHandler,
        IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// int.MinValue marks "no finger tracked".
        /// </summary>
        private int pointerId = int.MinValue;

        public static TouchLookArea Create(Transform parent)
        {
            // Immagine trasparente: riceve i tocchi ma non si disegna.
            Image area = UiFactory.CreateImage("Area sguardo", parent, null, new Color(1f, 1f, 1f, 0f), 1f, true);
            UiFactory.Stretch(area.rectTransform);
            return area.gameObject.AddComponent<TouchLookArea>();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the first finger is taken; others are ignored until that one lifts.
            if (pointerId == int.MinValue)
                pointerId = eventData.pointerId;
        }

        /// <summary>Niente soglia di trascinamento: si deve guardare fin dal primo millimetro.</summary>
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            eventData.useDragThreshold = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drags from any other finger are dropped, so a second touch cannot add its movement
            // to the look.
            if (eventData.pointerId != pointerId) return;
            GameInput.AddTouchLook(eventData.delta);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.pointerId == pointerId) pointerId = int.MinValue;
        }

        /// <summary>
        /// A finger still down when the area hides gets no PointerUp, so the id is cleared here or
        /// the area would ignore every later touch.
        /// </summary>
        private void OnDisable()
        {
            pointerId = int.MinValue;
        }
    }
}
