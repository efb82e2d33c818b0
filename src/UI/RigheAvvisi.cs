using PaintHide.Core;
using PaintHide.Game;
using PaintHide.Net;
using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Le righe sotto la barra della partita, da <see cref="BarraPartita.Fondo"/> in giù: gli
    /// avvisi del server, la riga del parkour e i tempi degli altri, chi segue lo spettatore e la
    /// mappa che si scarica. Ci sono solo le righe che hanno qualcosa da dire, una sotto l'altra.
    /// </summary>
    public class RigheAvvisi : MonoBehaviour
    {
        private const float SecondiAvviso = 5f;
        private const float SecondiTempo = 6f;
        private const float AltezzaRiga = 26f;
        private const float Spazio = 6f;

        private PlayerNetwork player;
        private BarraPartita partita;
        private Text avviso;
        private Text parkour;
        private Text tempoAltrui;
        private Text spettatore;
        private Text mappa;
        private Image progresso;
        private Text[] ordine;
        private float avvisoFino;
        private float recordFino = -100f;
        private float tempoFino = -100f;

        public static RigheAvvisi Create(RectTransform root, PlayerNetwork player, BarraPartita partita)
        {
            RectTransform righe = UiFactory.CreateRect("Righe", root);
            UiFactory.Stretch(righe);
            RigheAvvisi hud = righe.gameObject.AddComponent<RigheAvvisi>();
            hud.player = player;
            hud.partita = partita;
            hud.avviso = hud.Riga("Avviso del server");
            hud.parkour = hud.Riga("Parkour");
            hud.tempoAltrui = hud.Riga("Parkour degli altri");
            hud.spettatore = hud.Riga("Spettatore");
            hud.mappa = hud.Riga("Mappa");
            hud.ordine = new[] { hud.avviso, hud.parkour, hud.tempoAltrui, hud.spettatore, hud.mappa };
            Image fondo = UiFactory.CreateImage("Progresso", hud.mappa.transform, UiSprites.RoundedRect, UiTheme.SliderTrack, 2f);
            UiFactory.Place(fondo.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(240f, 4f));
            hud.progresso = UiFactory.CreateImage("Pieno", fondo.transform, UiSprites.RoundedRect, UiTheme.Accent, 2f);
            UiFactory.Stretch(hud.progresso.rectTransform);
            ParkourCourse.Finished += hud.Finito;
            PlayerNetwork.ParkourFinished += hud.FinitoAltrui;
            return hud;
        }

        private Text Riga(string nome)
        {
            Text riga = UiFactory.CreateText(nome, transform, "", 17, UiTheme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold, shadow: true, wrap: false);
            UiFactory.Place(riga.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(760f, AltezzaRiga));
            return riga;
        }

        private void OnDestroy()
        {
            ParkourCourse.Finished -= Finito;
            PlayerNetwork.ParkourFinished -= FinitoAltrui;
        }

        /// <summary>Un record battuto: la riga del parkour si accende finché dice «Finito in».</summary>
        private void Finito(float secondi, bool record)
        {
            if (record) recordFino = Time.time + SecondiTempo;
        }

        /// <summary>Il tempo di un altro, che il server fa vedere a tutti.</summary>
        private void FinitoAltrui(PlayerNetwork chi, float secondi)
        {
            if (chi == player) return;   // il proprio lo dice già la riga del parkour
            Scrivi(tempoAltrui, chi.PlayerName + "   ·   " + Lingua.T("PARKOUR") + "   " + ParkourCourse.FormatSeconds(secondi));
            tempoFino = Time.time + SecondiTempo;
        }

        private void Update()
        {
            // Un avviso del server alla volta, per qualche secondo.
            if (Time.unscaledTime >= avvisoFino)
            {
                string nuovo = PaintHideNetworkManager.ConsumaAvviso();
                Scrivi(avviso, Lingua.DalServer(nuovo));
                if (nuovo.Length > 0) avvisoFino = Time.unscaledTime + SecondiAvviso;
            }

            Scrivi(parkour, ParkourCourse.StatusText);
            parkour.color = Time.time < recordFino ? UiTheme.Warning : UiTheme.Text;
            if (Time.time >= tempoFino) Scrivi(tempoAltrui, "");

            PlayerNetwork seguito = player.IsSpectating && !player.CameraLiberaInVolo ? player.SpectateTarget : player.CameraLiberaSeguito;
            Scrivi(spettatore, seguito != null ? seguito.PlayerName : "");
            if (seguito != null) spettatore.color = seguito.IsHunter ? RoundHud.HunterColor : UiTheme.Accent;

            // La mappa: si mostra il lavoro finché quella che serve non si apre subito (mentre si
            // aspetta la mappa lo dice già la barra della partita).
            int voluta = CaricaMappe.MappaVoluta();
            bool lavoro = CaricaMappe.AlLavoro && !CaricaMappe.ApribileSubito(voluta)
                          && !(player.Movement != null && player.Movement.InAttesaMappa);
            Scrivi(mappa, lavoro ? CaricaMappe.TestoStato : "");
            mappa.color = CaricaMappe.ErroreRecente ? UiTheme.Danger : UiTheme.TextMuted;
            progresso.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(CaricaMappe.Progresso), 1f);

            // Una sotto l'altra, da sotto la barra della partita.
            float y = -(partita.Fondo + Spazio);
            foreach (Text riga in ordine)
            {
                if (!riga.gameObject.activeSelf) continue;
                riga.rectTransform.anchoredPosition = new Vector2(0f, y);
                y -= AltezzaRiga;
            }
        }

        private static void Scrivi(Text riga, string testo)
        {
            testo = testo ?? "";
            if (riga.text != testo) riga.text = testo;
            if (riga.gameObject.activeSelf != testo.Length > 0) riga.gameObject.SetActive(testo.Length > 0);
        }
    }
}
