using System;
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
        PaginaPittura pittura;
        CloniGiocatore cloni;
        bool scriveva;
        readonly Dictionary<PlayerNetwork, Text> scritte = new Dictionary<PlayerNetwork, Text>();

        /// <summary>Vero quando il puntatore sta su un pezzo dell'interfaccia.</summary>
        public bool PointerOverUi => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        bool ProfiloAperto => profilo != null && profilo.IsOpen;

        /// <summary>La tastiera è di un campo di testo: la chat o un campo della pagina di paint.</summary>
        bool Scrive => chat.IsTyping || (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
                       && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() is InputField campo && campo.isFocused);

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
            cloni = CloniGiocatore.Di(player);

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
            pittura = PaginaPittura.Create(canvasRoot, pennello, partita);
            // Un clic sull'interfaccia non arriva al pennello.
            if (pennello != null) pennello.IsPointerBlocked = punto => PointerOverUi;
            // Sotto la barra della partita le righe; il tiro e l'arma attorno alla mira.
            RigheAvvisi.Create(canvasRoot, player, partita);
            AvvisoPoligono.Create(canvasRoot);
            BarraArma.Create(canvasRoot, player);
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
            categoriaPulsanti = profilo.CategoriaAperta;
            profilo.Close();
            azioni.EditMode = true;
            if (editor == null) CostruisciEditor();
            editor.SetActive(true);
            Scegli(null);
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
            pittura.Mostra(player.Modes != null && player.Modes.Mode == PlayerMode.Paint);
            Tasti();
            GameInput.Blocked = Scrive || menu.IsOpen || ProfiloAperto || ruota.IsOpen || FinePartita.Aperta || azioni.EditMode;
            Barra();
            azioni.RefreshStates(Attiva, GameActions.Label);
        }

        void Tasti()
        {
            Keyboard tastiera = Keyboard.current;
            // Il fotogramma in cui la chat si chiude (con Invio o Esc) il tasto è ancora suo.
            bool scrive = Scrive || scriveva;
            scriveva = Scrive;
            if (tastiera == null || scrive) return;

            if (tastiera.escapeKey.wasPressedThisFrame)
            {
                if (ruota.IsOpen) ruota.Close(false);
                else if (ProfiloAperto) profilo.Close();
                else if (menu.IsOpen) menu.CloseMenu();
                else if (azioni.EditMode) FineModifica();
                else if (!FinePartita.Aperta) { Libera(); menu.OpenMenu(); }
                return;
            }
            bool libero = !menu.IsOpen && !ProfiloAperto && !FinePartita.Aperta;
            if (libero && !ruota.IsOpen && tastiera[Key.T].wasPressedThisFrame) chat.Open();
            else if (libero && !ruota.IsOpen && tastiera[Key.X].wasPressedThisFrame) ruota.Open(true);
            else if (ruota.IsOpen && ruota.HoldMode && tastiera[Key.X].wasReleasedThisFrame) ruota.Close(true);
            if (libero && !ruota.IsOpen) TastiBarra(tastiera);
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

        // ---- La barra dei comandi: i tasti 1–6, la modifica e gli aiuti -----------------------

        /// <summary>Le azioni che si accendono e si spengono (quelle di <see cref="Attiva"/>).</summary>
        static readonly GameAction[] DueStati = { GameAction.PoseWheel, GameAction.Freeze, GameAction.PaintMode, GameAction.Eyedropper, GameAction.CameraView, GameAction.ATerra };

        GameObject editor;
        Text editorNota;
        UiSlider grandezza;
        ActionSlot scelto;
        int categoriaPulsanti = -1;
        RectTransform legenda;
        string legendaMostrata;
        readonly List<AiutoPulsante> aiutiPulsanti = new List<AiutoPulsante>();

        /// <summary>Gli aiuti attaccati a un pulsante della barra: il fumetto col tasto e il tasto disegnato sopra.</summary>
        sealed class AiutoPulsante
        {
            public Suggerimento Fumetto;
            public GameAction Azione;
            public RectTransform Tasto;
            public Interruttore Interruttore;
        }

        /// <summary>I tasti da 1 a 6 fanno quel che fanno i pulsanti della barra.</summary>
        void TastiBarra(Keyboard tastiera)
        {
            for (int i = 0; i < azioni.Count; i++)
                if (tastiera[Key.Digit1 + i].wasPressedThisFrame) azioni.Trigger(i);
        }

        /// <summary>A ogni fotogramma: la barra si vede coi pulsanti accesi (o in modifica), gli aiuti con gli aiuti accesi.</summary>
        void Barra()
        {
            bool pulsanti = HudLayoutStore.ButtonsVisible || azioni.EditMode;
            if (azioni.gameObject.activeSelf != pulsanti) azioni.gameObject.SetActive(pulsanti);
            bool aiuti = HudLayoutStore.HintsVisible && !azioni.EditMode;
            // I tasti sono solo del computer.
            for (int i = 0; i < azioni.Count; i++) AiutaPulsante(i, aiuti && !GameInput.TouchMode);
            Legenda(aiuti);
        }

        void AiutaPulsante(int i, bool mostra)
        {
            ActionSlot slot = azioni[i];
            if (aiutiPulsanti.Count <= i) aiutiPulsanti.Add(new AiutoPulsante { Fumetto = Suggerimento.Aggiungi(slot.Button, ""), Azione = (GameAction)(-1) });
            AiutoPulsante aiuto = aiutiPulsanti[i];
            string tasto = GameActions.KeyHint(slot.Action);
            if (aiuto.Azione != slot.Action)
            {
                aiuto.Azione = slot.Action;
                if (aiuto.Tasto != null) Destroy(aiuto.Tasto.gameObject);
                aiuto.Tasto = TastoSopra(slot, tasto, out aiuto.Interruttore);
                if (aiuto.Interruttore != null) aiuto.Interruttore.Clicked += () => azioni.Trigger(i);
            }
            aiuto.Fumetto.Testo = mostra && tasto.Length > 0 ? GameActions.Label(slot.Action) + " (" + tasto + ")" : "";
            if (aiuto.Tasto != null && aiuto.Tasto.gameObject.activeSelf != mostra) aiuto.Tasto.gameObject.SetActive(mostra);
            if (aiuto.Interruttore != null) aiuto.Interruttore.Acceso = Attiva(slot.Action);
        }

        /// <summary>
        /// Sopra al pulsante il suo tasto, quando è uno solo: un interruttore col tasto sul pomello per le azioni
        /// che si accendono e si spengono, altrimenti il tasto disegnato. Le frasi («tieni premuto X») restano nel fumetto.
        /// </summary>
        static RectTransform TastoSopra(ActionSlot slot, string tasto, out Interruttore interruttore)
        {
            interruttore = null;
            if (tasto.Length == 0 || tasto.IndexOf(' ') >= 0) return null;
            RectTransform sopra = UiFactory.CreateRect("Tasto", slot.Rect);
            float largo;
            if (Array.IndexOf(DueStati, slot.Action) >= 0)
            {
                interruttore = Interruttore.Create(sopra, tasto);
                largo = Interruttore.Larghezza;
            }
            else largo = IconeTasti.Combinazione(sopra, 0f, 0f, Glifo.Tasto(tasto));
            UiFactory.Place(sopra, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f), new Vector2(0f, 6f), new Vector2(largo, IconeTasti.Altezza));
            return sopra;
        }

        /// <summary>La legenda dei comandi che non stanno sulla barra: i tasti e i gesti disegnati, e cosa fanno.</summary>
        void Legenda(bool mostra)
        {
            bool tocco = GameInput.TouchMode;
            bool pittura = player.Modes != null && player.Modes.Mode == PlayerMode.Paint;
            string chiave = mostra ? tocco + "/" + pittura + "/" + GameInput.TouchpadVisto + "/" + player.IsHunter : "";
            if (chiave == legendaMostrata) return;
            legendaMostrata = chiave;
            if (legenda != null) Destroy(legenda.gameObject);
            legenda = null;
            if (!mostra) return;
            legenda = UiFactory.CreateRect("Aiuti", root);
            // Sopra ai nomi e sotto a tutto il resto.
            legenda.SetSiblingIndex(nomi.GetSiblingIndex() + 1);
            UiFactory.Place(legenda, new Vector2(0f, 0.5f), new Vector2(0f, 1f), new Vector2(20f, -50f), new Vector2(360f, 220f));
            float y = 0f;
            foreach (var (glifi, testo) in RigheLegenda(tocco, pittura))
            {
                float largo = IconeTasti.Combinazione(legenda, 0f, y, glifi);
                Text scritta = UiFactory.CreateText("Aiuto", legenda, testo, 16, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold, false);
                UiFactory.AddShadow(scritta);
                UiFactory.Place(scritta.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(largo + 10f, y), new Vector2(240f, IconeTasti.Altezza));
                y -= IconeTasti.Altezza + 6f;
            }
        }

        IEnumerable<(Glifo[], string)> RigheLegenda(bool tocco, bool pittura)
        {
            Glifo muovi = Glifo.Icona(UiIcon.Muovi), rotella = Glifo.Icona(UiIcon.Rotella);
            if (tocco)
            {
                yield return (new[] { muovi }, Lingua.T("Muoviti"));
                yield return (new[] { Glifo.Icona(UiIcon.Pizzico) }, Lingua.T("Avvicina la visuale"));
            }
            else if (pittura)
            {
                yield return (new[] { Glifo.Mouse(UiIcon.MouseSinistro) }, Lingua.T("Dipingi"));
                yield return (new[] { Glifo.Mouse(UiIcon.MouseDestro) }, Lingua.T("Trascina: grandezza del pennello"));
                yield return (new[] { Glifo.Mouse(UiIcon.MouseCentrale) }, Lingua.T("Gira attorno"));
                // Col trackpad due dita girano attorno; la rotella avvicina.
                yield return GameInput.TouchpadVisto ? (new[] { Glifo.Icona(UiIcon.Touchpad) }, Lingua.T("Due dita: gira attorno"))
                                                     : (new[] { rotella }, Lingua.T("Avvicina la visuale"));
                yield return (new[] { Glifo.Tasto("Shift"), rotella }, Lingua.T("Grandezza del pennello"));
            }
            else
            {
                yield return (new[] { muovi }, Lingua.T("Muoviti"));
                yield return (new[] { Glifo.Tasto("Shift"), muovi }, Lingua.T("Corri"));
                yield return (new[] { rotella }, Lingua.T("Avvicina la visuale"));
                if (player.IsHunter)
                {
                    yield return (new[] { Glifo.Mouse(UiIcon.MouseSinistro) }, Lingua.T("Spara"));
                    yield return (new[] { Glifo.Mouse(UiIcon.MouseDestro) }, Lingua.T("Cambia visuale"));
                }
            }
        }

        /// <summary>Il riquadro della modifica: le azioni da mettere nel pulsante scelto, la sua grandezza, i pulsanti di prima.</summary>
        void CostruisciEditor()
        {
            const float Lato = 20f, Passo = 124f;
            float largo = 6 * Passo - 8f + 2 * Lato;
            Image fondo = UiFactory.CreatePanel("Modifica pulsanti", root);
            editor = fondo.gameObject;
            UiFactory.Place(fondo.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(largo, 320f));
            Text titolo = UiFactory.CreateText("Titolo", fondo.transform, Lingua.T("Modifica i pulsanti"), 24, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            UiFactory.Place(titolo.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Lato, -12f), new Vector2(largo - 2 * Lato, 34f));
            editorNota = UiFactory.CreateText("Nota", fondo.transform, "", 15, UiTheme.TextMuted, TextAnchor.MiddleLeft, FontStyle.Normal, true);
            UiFactory.Place(editorNota.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Lato, -48f), new Vector2(largo - 2 * Lato, 24f));
            for (int i = 0; i < GameActions.Selectable.Length; i++)
            {
                GameAction azione = GameActions.Selectable[i];
                string nome = GameActions.Label(azione);
                UiButton scelta = UiFactory.CreateButton(nome, fondo.transform, nome, new Vector2(Passo - 8f, 44f), GameActions.Icon(azione), 15);
                UiFactory.Place((RectTransform)scelta.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(Lato + i % 6 * Passo, -84f - i / 6 * 52f), new Vector2(Passo - 8f, 44f));
                scelta.Clicked += () => { if (scelto != null) azioni.SetAction(scelto, azione); };
            }
            Text misura = UiFactory.CreateText("Grandezza", fondo.transform, Lingua.T("Grandezza"), 17, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            UiFactory.Place(misura.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Lato, -196f), new Vector2(120f, 44f));
            grandezza = UiSlider.Create("Grandezza", fondo.transform, HudLayoutStore.MinSize, HudLayoutStore.MaxSize, HudLayoutStore.DefaultSize);
            UiFactory.Place((RectTransform)grandezza.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Lato + 130f, -196f), new Vector2(largo - 2 * Lato - 130f, 44f));
            grandezza.ValueChanged += v => { if (scelto != null) azioni.SetSize(scelto, v); };
            UiButton predefiniti = UiFactory.CreateButton("Predefiniti", fondo.transform, Lingua.T("Predefiniti"), new Vector2(200f, 48f), UiIcon.Reset, 17);
            UiFactory.Place((RectTransform)predefiniti.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(Lato, 16f), new Vector2(200f, 48f));
            predefiniti.Clicked += () => { azioni.ResetToDefault(); Scegli(null); };
            UiButton fatto = UiFactory.CreateButton("Fatto", fondo.transform, Lingua.T("Fatto"), new Vector2(200f, 48f), UiIcon.Spunta, 17);
            UiFactory.Place((RectTransform)fatto.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-Lato, 16f), new Vector2(200f, 48f));
            fatto.NormalColor = UiTheme.AccentFill;
            fatto.Clicked += FineModifica;
            azioni.SlotSelected += Scegli;
        }

        /// <summary>Il pulsante della barra che si sta modificando; null: nessuno.</summary>
        void Scegli(ActionSlot slot)
        {
            scelto = slot;
            azioni.Select(slot);
            editorNota.text = slot == null ? Lingua.T("Tocca un pulsante della barra per sceglierlo, trascinalo per spostarlo")
                                           : Lingua.T("Pulsante {0}: scegli la sua azione e la sua grandezza", slot.Index + 1);
            if (slot != null) grandezza.Value = slot.Size;
        }

        /// <summary>Fine della modifica: si torna alle impostazioni da cui si era partiti.</summary>
        void FineModifica()
        {
            azioni.EditMode = false;
            scelto = null;
            editor.SetActive(false);
            ApriImpostazioni(categoriaPulsanti);
        }
    }
}
