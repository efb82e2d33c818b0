using UnityEngine;
using UnityEngine.EventSystems;

namespace PaintHide.UI
{
    /// <summary>Il trascinamento sulla preview: avvisa di quanto è stato spostato in orizzontale,
    /// in pixel dello schermo.</summary>
    public class PreviewDrag : MonoBehaviour, IDragHandler
    {
        public System.Action<float> Dragged;

        /// <summary>
        /// Reports only the horizontal part of each drag step, in screen pixels. Vertical movement
        /// is ignored.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            // Skipped when nothing is listening, so dragging with no subscriber does nothing.
            if (Dragged != null) Dragged(eventData.delta.x);
        }
    }
}
