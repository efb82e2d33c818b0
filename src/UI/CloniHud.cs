/*
 * Drives a single pressable chip that shows clone status or a short notice, and turns presses on
 * it into clone commands. Each frame, Update decides whether the chip is visible from a pending
 * notice, CloniGiocatore.PuoClonare and RegoleCloni.Ricevuto, and it rewrites the text only when
 * the text changes. Presses are timed in unscaled time: Pressed records the start, and Rilasciato
 * chooses remove-all for a long hold, a target change in paint mode, or creation otherwise.
 * Notices arrive through the static CloniGiocatore.Avviso event, which OnDestroy unsubscribes.
 */
using PaintHide.Core;
using PaintHide.Game;
using PaintHide.Net;
using PaintHide.Player;
using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Promemoria dei cloni: mostra quanti ne hai sul massimo, l'attesa per il
    /// prossimo e come crearli o toglierli; per qualche secondo mostra gli
    /// avvisi di CloniGiocatore.
    /// In pittura dice quale figura si dipinge: un tocco passa alla prossima,
    /// tenendo premuto si tolgono tutti i cloni.
    /// </summary>
    public class CloniHud : MonoBehaviour
    {
        private const float SecondiAvviso = 2.5f;
        private const float HoldLongSeconds = 0.6f;

        private PlayerNetwork player;
        private GameObject chip;
        private Text testo;
        /// <summary>
        /// Start time of the current press, or -1 when no press is in progress; a release without a
        /// recorded start is ignored.
        /// </summary>
        private float premutoDa = -1f;
        private string avviso;
        private float avvisoFino;

        public static CloniHud Create(RectTransform root, PlayerNetwork player)
        {
            CloniHud hud = root.gameObject.AddComponent<CloniHud>();
            hud.player = player;
            hud.Build(root);
            return hud;
        }

        private void Build(RectTransform root)
        {
            Image card = UiFactory.CreateImage("Cloni", root, UiSprites.RoundedRect, UiTheme.Panel, 2f);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -136f), new Vector2(420f, 40f));
            Image bordo = UiFactory.CreateImage("Bordo", card.transform, UiSprites.RoundedOutline, UiTheme.PastelMint, 2f);
            UiFactory.Stretch(bordo.rectTransform);

            testo = UiFactory.CreateText("Testo", card.transform, "", 17, UiTheme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UiFactory.Stretch(testo.rectTransform, 6f);

            // premere / tenere premuto: con il mouse o con il dito
            UiPressAction press = card.gameObject.AddComponent<UiPressAction>();
            // Unscaled time keeps the hold length independent of Time.timeScale.
            press.Pressed += () => premutoDa = Time.unscaledTime;
            press.Released += Rilasciato;

            chip = card.gameObject;
            // Hidden until Update finds something to show.
            chip.SetActive(false);

            CloniGiocatore.Avviso += Avvisa;
        }

        private void OnDestroy()
        {
            CloniGiocatore.Avviso -= Avvisa;
        }

        private void Avvisa(string messaggio)
        {
            // A new notice replaces the current one and restarts its 2.5 s window.
            avviso = messaggio;
            avvisoFino = Time.unscaledTime + SecondiAvviso;
        }

        private void Rilasciato()
        {
            if (premutoDa < 0f || player == null)
            {
                return;
            }
            // Example: pressed at 10.0 and released at 10.7 gives 0.7 s, at least 0.6, so all
            // clones are removed; released at 10.3, it counts as a tap.
            float tenuto = Time.unscaledTime - premutoDa;
            premutoDa = -1f;
            CloniGiocatore cloni = CloniGiocatore.Di(player);
            if (tenuto >= HoldLongSeconds)
            {
                cloni.ChiediTogliTutti();
            }
            else if (player.Modes != null && player.Modes.Mode == PlayerMode.Paint)
            {
                cloni.CambiaBersaglio();
            }
            else
            {
                cloni.Crea();
            }
        }

        private void Update()
        {
            if (player == null || chip == null)
            {
                return;
            }

            // A notice shows the chip even when cloning is not allowed or the maximum is 0.
            bool annuncio = Time.unscaledTime < avvisoFino && !string.IsNullOrEmpty(avviso);
            int massimo = RegoleCloni.Ricevuto;
            bool visibile = annuncio || (CloniGiocatore.PuoClonare(player) && massimo > 0);
            if (chip.activeSelf != visibile)
            {
                chip.SetActive(visibile);
            }
            if (!visibile)
            {
                return;
            }

            // While a notice is active it replaces the status text.
            string wanted = annuncio ? avviso : Stato(CloniGiocatore.Di(player), massimo);
            if (testo.text != wanted)
            {
                testo.text = wanted;
            }
        }

        private string Stato(CloniGiocatore cloni, int massimo)
        {
            bool touch = GameInput.TouchMode;
            // In paint mode with at least one clone, the chip names the paint target; clone
            // numbers are one-based positions in the Cloni list.
            if (player.Modes != null && player.Modes.Mode == PlayerMode.Paint && cloni.Cloni.Count > 0)
            {
                string bersaglio = cloni.Bersaglio == null
                    ? Lingua.T("Dipingi: te")
                    : Lingua.T("Dipingi: clone {0}", cloni.Cloni.IndexOf(cloni.Bersaglio) + 1);
                return bersaglio + "   ·   " + (touch ? Lingua.T("tocca per cambiare") : Lingua.T("Tab cambia"));
            }

            string count = Lingua.T("Cloni {0}/{1}", cloni.Cloni.Count, massimo);
            // Example: with 1 of 3 clones and 2.3 s left, the wait is shown rounded up as 3 s.
            float attesa = cloni.ProssimaCreazione - Time.unscaledTime;
            if (cloni.Cloni.Count < massimo && attesa > 0f)
            {
                return count + "   ·   " + Lingua.T("nuovo tra {0} s", Mathf.CeilToInt(attesa));
            }
            // At the maximum the hint offers removal; otherwise, once the wait is over, it offers
            // creating a clone.
            if (cloni.Cloni.Count >= massimo)
            {
                return count + "   ·   " + (touch ? Lingua.T("tieni premuto: togli") : Lingua.T("tieni premuto C: togli"));
            }
            return count + "   ·   " + (touch ? Lingua.T("tocca: clona") : Lingua.T("C: clona"));
        }
    }
}
