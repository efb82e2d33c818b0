using System.Collections.Generic;
using PaintHide.Core;
using PaintHide.Game;
using PaintHide.Net;
using PaintHide.Paint;
using PaintHide.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// L'interfaccia in partita del giocatore locale: crea i suoi pezzi su una tela propria,
    /// passa loro lo stato della partita e i tasti (T la chat, X tenuto la ruota delle mosse,
    /// Esc il menu) e tiene fermo il gioco mentre un pannello è aperto.
    /// </summary>
    public class GameHud : MonoBehaviour
    {
        PlayerNetwork player;
        PlayerCamera cameraRig;
        Camera vista;
        Canvas canvas;
        RectTransform root;
        RectTransform nomi;
        ActionBar azioni;
        BarraPartita partita;
        BarraProfilo barraProfilo;
        ChatPanel chat;
        PoseWheel ruota;
        HudMenu menu;
        ProfilePanel profilo;
        PaintBrushTool pennello;
        CloniGiocatore cloni;
        bool scriveva;
        readonly Dictionary<PlayerNetwork, Text> scritte = new Dictionary<PlayerNetwork, Text>();

        /// <summary>Vero quando il puntatore sta su un pezzo dell'interfaccia.</summary>
        public bool PointerOverUi => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        bool ProfiloAperto => profilo != null && profilo.IsOpen;

        public static GameHud Create(PlayerNetwork player, PlayerCamera cameraRig)
        {
            var canvasObject = new GameObject("Interfaccia di gioco", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.layer = 5;
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            UiFactory.ConfigureScaler(canvasObject.GetComponent<CanvasScaler>());
            GameHud hud = canvasObject.AddComponent<GameHud>();
            hud.player = player;
            hud.cameraRig = cameraRig;
            hud.canvas = canvas;
            hud.Build((RectTransform)canvasObject.transform);
            return hud;
        }

        void Build(RectTransform canvasRoot)
        {
            root = canvasRoot;
            vista = cameraRig != null ? cameraRig.GetComponent<Camera>() : null;
            pennello = player.GetComponent<PaintBrushTool>();
            cloni = player.GetComponent<CloniGiocatore>();

            // I nomi stanno sotto a tutto il resto.
            nomi = UiFactory.CreateRect("Nomi", canvasRoot);
            UiFactory.Stretch(nomi);
            TouchControls comandi = TouchControls.Create(canvasRoot, player, player.Modes, player.GetComponent<HunterGun>());
            azioni = ActionBar.Create(canvasRoot);
            azioni.ActionTriggered += Esegui;
            partita = BarraPartita.Create(canvasRoot, player);
            barraProfilo = BarraProfilo.Create(canvasRoot);
            barraProfilo.ProfiloRichiesto += () => ApriProfilo(false);
            barraProfilo.ArmeriaRichiesta += () => ApriProfilo(true);
            SpotHud.Create(canvasRoot);
            CloniHud.Create(canvasRoot, player);
            chat = ChatPanel.Create(canvasRoot, player);
            ruota = PoseWheel.Create(canvasRoot, player.Pose);
            menu = HudMenu.Create(canvasRoot, chat);
            menu.ImpostazioniRichieste += () => ApriImpostazioni(-1);
            FinePartita.Create(canvasRoot, player, menu);
            comandi.BringOverlayToFront();
        }

        void ApriProfilo(bool armeria)
        {
            if (profilo == null) { profilo = ProfilePanel.Create(root, player); profilo.ModificaPulsantiRichiesta += ModificaPulsanti; }
            menu.CloseMenu();
            Libera();
            profilo.Open(armeria);
        }

        /// <summary>La scheda delle impostazioni del profilo, sulla categoria data (-1: quella di prima).</summary>
        void ApriImpostazioni(int categoria)
        {
            ApriProfilo(false);
            profilo.OpenImpostazioni(categoria);
        }

        /// <summary>Dalla riga delle impostazioni: la barra dei comandi passa in modifica.</summary>
        void ModificaPulsanti()
        {
            profilo.Close();
            azioni.EditMode = true;
        }

        static void Libera()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void Update()
        {
            RoundPhase fase = GameRound.CurrentPhase;
            partita.Aggiorna(GameRound.Instance, fase);
            barraProfilo.Mostra(!partita.Visibile && !ProfiloAperto);
            chat.SetPaintLayout(player.Modes != null && player.Modes.Mode == PlayerMode.Paint);
            Tasti();
            GameInput.Blocked = chat.IsTyping || menu.IsOpen || ProfiloAperto || ruota.IsOpen || FinePartita.Aperta;
            azioni.RefreshStates(Attiva, GameActions.Label);
        }

        void Tasti()
        {
            Keyboard tastiera = Keyboard.current;
            // Il fotogramma in cui la chat si chiude (con Invio o Esc) il tasto è ancora suo.
            bool scrive = chat.IsTyping || scriveva;
            scriveva = chat.IsTyping;
            if (tastiera == null || scrive) return;

            if (tastiera.escapeKey.wasPressedThisFrame)
            {
                if (ruota.IsOpen) ruota.Close(false);
                else if (ProfiloAperto) profilo.Close();
                else if (menu.IsOpen) menu.CloseMenu();
                else if (!FinePartita.Aperta) { Libera(); menu.OpenMenu(); }
                return;
            }
            bool libero = !menu.IsOpen && !ProfiloAperto && !FinePartita.Aperta;
            if (libero && !ruota.IsOpen && tastiera[Key.T].wasPressedThisFrame) chat.Open();
            else if (libero && !ruota.IsOpen && tastiera[Key.X].wasPressedThisFrame) ruota.Open(true);
            else if (ruota.IsOpen && ruota.HoldMode && tastiera[Key.X].wasReleasedThisFrame) ruota.Close(true);
        }

        /// <summary>Un pulsante della barra comandi: fa quel che fa il suo tasto.</summary>
        void Esegui(GameAction azione)
        {
            if (GameInput.Blocked && azione != GameAction.PoseWheel) return;
            switch (azione)
            {
                case GameAction.PoseWheel: if (ruota.IsOpen) ruota.Close(false); else ruota.Open(false); break;
                case GameAction.Freeze: player.Movement.ToggleFreeze(); break;
                case GameAction.PaintMode: player.Modes.SetMode(player.Modes.Mode == PlayerMode.Explore ? PlayerMode.Paint : PlayerMode.Explore); break;
                case GameAction.Eyedropper: if (pennello != null) pennello.ToggleEyedropper(); break;
                case GameAction.Fill: if (pennello != null) pennello.FillAll(); break;
                case GameAction.ResetPaint: if (pennello != null) pennello.ResetToWhite(); break;
                case GameAction.Jump: player.Movement.RequestJump(); break;
                case GameAction.CameraView: if (cameraRig != null) cameraRig.SetFirstPerson(!cameraRig.FirstPersonPreferred); break;
                case GameAction.Whistle: player.RequestWhistle(); break;
                case GameAction.ATerra: player.Movement.ToggleProne(); break;
                case GameAction.Clona: if (cloni != null) cloni.Crea(); break;
                case GameAction.TogliCloni: if (cloni != null) cloni.ChiediTogliTutti(); break;
            }
        }

        bool Attiva(GameAction azione)
        {
            switch (azione)
            {
                case GameAction.PoseWheel: return ruota.IsOpen;
                case GameAction.Freeze: return player.Movement.Frozen;
                case GameAction.PaintMode: return player.Modes.Mode == PlayerMode.Paint;
                case GameAction.Eyedropper: return pennello != null && pennello.EyedropperArmed;
                case GameAction.CameraView: return cameraRig != null && cameraRig.IsFirstPerson;
                case GameAction.ATerra: return player.Movement.Prone;
                default: return false;
            }
        }

        /// <summary>
        /// I nomi sopra la testa degli altri, dove <see cref="NomiSopraTesta"/> dice di mostrarli.
        /// I nascosti in partita li vedono solo gli altri nascosti.
        /// </summary>
        void LateUpdate()
        {
            bool lobby = GameRound.CurrentPhase == RoundPhase.Lobby;
            foreach (PlayerNetwork altro in PlayerNetwork.All)
            {
                if (altro == player) continue;
                if (!scritte.TryGetValue(altro, out Text scritta))
                {
                    scritta = NomiSopraTesta.NuovaScritta(nomi);
                    scritta.rectTransform.anchorMin = scritta.rectTransform.anchorMax = Vector2.zero;
                    scritte[altro] = scritta;
                }
                float scala = 1f, alfa = 1f;
                bool mostra = vista != null && (lobby || !altro.IsHider || player.IsHider)
                              && NomiSopraTesta.Mostra(vista, player, altro, out scala, out alfa);
                Vector3 schermo = mostra ? vista.WorldToScreenPoint(NomiSopraTesta.SopraLaTesta(altro)) : Vector3.zero;
                mostra &= schermo.z > 0f;
                if (scritta.gameObject.activeSelf != mostra) scritta.gameObject.SetActive(mostra);
                if (!mostra) continue;
                scritta.text = altro.PlayerName;
                scritta.rectTransform.anchoredPosition = (Vector2)schermo / canvas.scaleFactor;
                scritta.rectTransform.localScale = new Vector3(scala, scala, 1f);
                Color colore = scritta.color;
                colore.a = alfa;
                scritta.color = colore;
            }
            // Chi è uscito perde il suo nome.
            if (scritte.Count < PlayerNetwork.All.Count) return;
            var usciti = new List<PlayerNetwork>();
            foreach (var coppia in scritte)
                if (coppia.Key == null || !PlayerNetwork.All.Contains(coppia.Key)) usciti.Add(coppia.Key);
            foreach (PlayerNetwork uscito in usciti)
            {
                Destroy(scritte[uscito].gameObject);
                scritte.Remove(uscito);
            }
        }
    }
}
