using UnityEngine;

namespace PaintHide.Game
{
    /// <summary>
    /// Marca gli oggetti da lasciare senza vernice.
    /// </summary>
    public class SenzaVernice : MonoBehaviour { }
}
