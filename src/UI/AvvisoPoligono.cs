using PaintHide.Game;
using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// I messaggi dell'isoletta di tiro (<see cref="PracticeRange.Message"/>): per qualche secondo
    /// un riquadro sotto la mira dice se il colpo ha preso il bersaglio o perché non ci arriva.
    /// </summary>
    public class AvvisoPoligono : MonoBehaviour
    {
        private const float SecondiAvviso = 2.5f;

        private GameObject riquadro;
        private Text testo;
        private float avvisoFino;

        public static AvvisoPoligono Create(RectTransform root)
        {
            Image card = UiFactory.CreateImage("Poligono", root, UiSprites.RoundedRect, UiTheme.Panel, 2f);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -150f), new Vector2(520f, 40f));
            Image bordo = UiFactory.CreateImage("Bordo", card.transform, UiSprites.RoundedOutline, UiTheme.PastelPeach, 2f);
            UiFactory.Stretch(bordo.rectTransform);
            AvvisoPoligono hud = card.gameObject.AddComponent<AvvisoPoligono>();
            hud.riquadro = card.gameObject;
            hud.testo = UiFactory.CreateText("Testo", card.transform, "", 17, UiTheme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UiFactory.Stretch(hud.testo.rectTransform, 6f);
            PracticeRange.Message += hud.Avvisa;
            hud.riquadro.SetActive(false);
            return hud;
        }

        private void OnDestroy() => PracticeRange.Message -= Avvisa;

        private void Avvisa(string messaggio)
        {
            testo.text = messaggio;
            avvisoFino = Time.unscaledTime + SecondiAvviso;
            riquadro.SetActive(true);
        }

        private void Update()
        {
            if (Time.unscaledTime >= avvisoFino) riquadro.SetActive(false);
        }
    }
}
