using PaintHide.Game;
using PaintHide.Net;
using PaintHide.Player;
using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// L'arma sotto la mira, al centro dello schermo: il cerchio della mira con lo zoom, la barra
    /// di <see cref="HunterGun.Barra"/> (recupero, serbatoio, carica) mentre l'arma è in mano e, al
    /// cacciatore in partita con le munizioni contate, i colpi che restano.
    /// </summary>
    public class BarraArma : MonoBehaviour
    {
        private PlayerNetwork player;
        private HunterGun arma;
        private GameObject mirino;
        private GameObject barra;
        private RectTransform pieno;
        private GameObject colpi;
        private Text conto;

        public static BarraArma Create(RectTransform root, PlayerNetwork player)
        {
            RectTransform centro = UiFactory.CreateRect("Arma", root);
            UiFactory.Place(centro, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            BarraArma hud = centro.gameObject.AddComponent<BarraArma>();
            hud.player = player;
            hud.arma = player.GetComponent<HunterGun>();

            Image mirino = UiFactory.CreateImage("Mirino", centro, UiSprites.Ring, UiTheme.Text);
            UiFactory.Place(mirino.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24f, 24f));
            hud.mirino = mirino.gameObject;

            Image fondo = UiFactory.CreateImage("Barra", centro, UiSprites.RoundedRect, UiTheme.SliderTrack, 2f);
            UiFactory.Place(fondo.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -32f), new Vector2(64f, 6f));
            Image pieno = UiFactory.CreateImage("Pieno", fondo.transform, UiSprites.RoundedRect, UiTheme.Accent, 2f);
            UiFactory.Stretch(pieno.rectTransform);
            hud.barra = fondo.gameObject;
            hud.pieno = pieno.rectTransform;

            RectTransform colpi = UiFactory.CreateRect("Colpi", centro);
            UiFactory.Place(colpi, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -58f), new Vector2(96f, 26f));
            Image icona = UiFactory.CreateImage("Icona", colpi, UiIcons.Get(UiIcon.Target), RoundHud.HunterColor);
            UiFactory.Place(icona.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(22f, 22f));
            hud.conto = UiFactory.CreateText("Conto", colpi, "", 18, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold, shadow: true, wrap: false);
            UiFactory.Place(hud.conto.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(36f, 0f), new Vector2(60f, 26f));
            hud.colpi = colpi.gameObject;
            return hud;
        }

        private void Update()
        {
            bool inMano = arma != null && arma.Armed && player.Modes != null && player.Modes.Mode == PlayerMode.Explore;
            Mostra(mirino, inMano && arma.Zoomed);
            float livello = inMano ? arma.Barra : -1f;
            Mostra(barra, livello >= 0f);
            if (livello >= 0f) pieno.anchorMax = new Vector2(livello, 1f);

            // Le munizioni contano solo in partita, e solo se la stanza le limita.
            GameRound round = GameRound.Instance;
            RoundPhase fase = GameRound.CurrentPhase;
            bool contate = round != null && round.Settings.ammo > 0 && player.IsHunter && !player.Found
                           && (fase == RoundPhase.Hiding || fase == RoundPhase.Searching);
            Mostra(colpi, contate);
            if (!contate) return;
            string testo = Mathf.Max(0, player.Ammo) + "/" + round.Settings.ammo;
            if (conto.text != testo) conto.text = testo;
            conto.color = player.Ammo > 0 ? UiTheme.Text : UiTheme.Danger;
        }

        private static void Mostra(GameObject pezzo, bool visibile)
        {
            if (pezzo.activeSelf != visibile) pezzo.SetActive(visibile);
        }
    }
}
