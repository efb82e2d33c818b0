/*
 * Shows the match chat as a short stack of fading lines and a single-line input that marks the
 * player as typing while it is open. Create builds the log, the input and the touch button. It
 * also subscribes OnChat and OnChatNascosto to static PlayerNetwork events, which OnDestroy
 * removes. Both handlers pass through AddLine, which caps the number of lines and sizes each one
 * to its wrapped text. Update reapplies placement when touch mode or the safe-area margin changes,
 * fades lines by age and toggles the touch button. Open and Close switch IsTyping, and ending an
 * edit with Enter sends through PlayerNetwork.SendChat. The ChatEnabled preference, cached in a
 * static, gates receiving, showing and opening.
 */
using System.Collections.Generic;
using PaintHide.Core;
using PaintHide.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// Chat della partita: le linee si accumulano in basso a sinistra e
    /// svaniscono da sole. Premere T apre uno <see cref="InputField"/>:
    /// mentre scrivi il movimento e le azioni del giocatore sono fermi
    /// (vedi IsTyping). Invio manda il messaggio.
    /// </summary>
    public class ChatPanel : MonoBehaviour
    {
        private const int MaxLines = 6;
        /// <summary>
        /// A line stays fully visible for LineSeconds minus FadeSeconds, then fades to zero over
        /// FadeSeconds, as computed in Update.
        /// </summary>
        private const float LineSeconds = 8f;
        private const float FadeSeconds = 0.5f;
        private const float Width = 400f;
        private const float TouchWidth = 340f;

        private const string PrefsKey = "PaintHide.Chat";
        /// <summary>
        /// Null until first read; after that it caches the stored choice for every ChatPanel, so
        /// BrowserStorage is only read once unless the setter writes it.
        /// </summary>
        private static bool? chatEnabled;
        /// <summary>Impostazione di questo computer, ricordata fra le sessioni:
        /// spenta, non si vedono i messaggi e non si può scrivere.</summary>
        public static bool ChatEnabled
        {
            get
            {
                // With nothing stored, chat defaults to enabled.
                bool value = chatEnabled ?? BrowserStorage.GetBool(PrefsKey, true);
                chatEnabled = value;
                return value;
            }
            set
            {
                chatEnabled = value;
                BrowserStorage.SetBool(PrefsKey, value);
            }
        }

        /// <summary>Con la pagina di paint aperta la chat, su tastiera, si
        /// sposta a destra della sua colonna.</summary>
        private const float PaintLayoutLeft = 366f;
        private bool paintLayout;

        /// <summary>
        /// Oldest line first; born is Time.time when the line was added and drives the fade.
        /// </summary>
        private readonly List<(RectTransform line, Text text, CanvasGroup group, float born)> lines
            = new List<(RectTransform, Text, CanvasGroup, float)>();

        private PlayerNetwork player;
        private RectTransform logRoot;
        private VerticalLayoutGroup logLayout;
        private RectTransform fieldRect;
        private InputField field;
        private GameObject touchButton;
        private bool deselectPending;
        /// <summary>
        /// Frame on which Open ran; Update uses it to erase the opening key if that key lands in
        /// the field.
        /// </summary>
        private int openedFrame = -1;

        private static readonly Color NameColor = new Color(0.65f, 0.85f, 0.94f, 1f);
        private static readonly Color OwnNameColor = new Color(0.66f, 0.9f, 0.81f, 1f);

        public bool IsTyping { get; private set; }

        /// <summary>Sposta il blocco della chat a seconda della pagina di paint.</summary>
        public void SetPaintLayout(bool painting)
        {
            if (painting == paintLayout)
            {
                return;
            }
            paintLayout = painting;
            // Se il layout non è ancora stato applicato, lo fa Update al primo
            // frame con la scelta ricordata qui.
            if (layoutApplied)
            {
                // The current touch/keyboard choice is reused so only the paint offset changes.
                ApplyLayout(touchLayout);
            }
        }

        public static ChatPanel Create(RectTransform canvasRoot, PlayerNetwork player)
        {
            RectTransform root = UiFactory.CreateRect("Chat", canvasRoot);
            UiFactory.Stretch(root);
            ChatPanel panel = root.gameObject.AddComponent<ChatPanel>();
            panel.player = player;
            panel.Build(root);
            PlayerNetwork.ChatReceived += panel.OnChat;
            PlayerNetwork.ChatNascostoRicevuto += panel.OnChatNascosto;
            return panel;
        }

        private void OnDestroy()
        {
            // The events are static and hold a reference to this panel, so they are removed here
            // to stop a destroyed panel from receiving lines.
            PlayerNetwork.ChatReceived -= OnChat;
            PlayerNetwork.ChatNascostoRicevuto -= OnChatNascosto;
        }

        public void Open()
        {
            // Nothing happens when chat is off, and a repeated call while typing does nothing, so
            // a message in progress is not wiped.
            if (IsTyping || !ChatEnabled)
            {
                return;
            }
            IsTyping = true;
            openedFrame = Time.frameCount;
            fieldRect.gameObject.SetActive(true);
            // The text is cleared on every open, so an unsent message is not shown again.
            field.text = "";
            field.Select();
            field.ActivateInputField();
        }

        public void Close()
        {
            if (!IsTyping)
            {
                return;
            }
            IsTyping = false;
            field.DeactivateInputField();
            fieldRect.gameObject.SetActive(false);
            // The next Update clears the EventSystem selection while IsTyping stays false, so the
            // hidden field does not stay selected.
            deselectPending = true;
        }

        /// <summary>L'interruttore del menu: spento, questo computer non riceve
        /// né mostra più le linee ed è come se non ci fosse la chat.</summary>
        public void SetChatEnabled(bool enabled)
        {
            // Turning chat off closes any open input and destroys every line shown; turning it on
            // only stores the setting, and new lines appear again from then on.
            ChatEnabled = enabled;
            if (enabled)
            {
                return;
            }
            Close();
            foreach (var entry in lines)
            {
                Destroy(entry.line.gameObject);
            }
            lines.Clear();
        }

        private void Update()
        {
            bool touch = GameInput.TouchMode;
            // Layout is applied on the first frame, then again whenever touch mode flips or the
            // safe-area left margin differs from the one last used.
            if (!layoutApplied || touch != touchLayout || TouchLeft != touchLeft)
            {
                ApplyLayout(touch);
            }

            if (deselectPending && !IsTyping)
            {
                deselectPending = false;
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == field.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }

            if (touchButton.activeSelf != (touch && ChatEnabled))
            {
                touchButton.SetActive(touch && ChatEnabled);
            }

            if (IsTyping)
            {
                // For up to two frames after Open, a lone "t" or "T" in the field is treated as
                // the key that opened the chat and is erased.
                if (Time.frameCount <= openedFrame + 2)
                {
                    if (field.text == "t" || field.text == "T")
                    {
                        field.text = "";
                    }
                }
                var keyboard = Keyboard.current;
                // Escape closes without sending; Close returns early if IsTyping is already false.
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                {
                    Close();
                }
            }

            for (int i = lines.Count - 1; i >= 0; i--)
            {
                float age = Time.time - lines[i].born;
                // Example: at age 7.75 s alpha is (8 - 7.75) / 0.5 = 0.5; from 8 s on it is 0 and
                // the line is hidden but kept until newer lines push it out. While typing, every
                // kept line shows at full alpha, so older messages reappear.
                float alpha = IsTyping ? 1f : Mathf.Clamp01((LineSeconds - age) / FadeSeconds);
                lines[i].group.alpha = alpha;
                bool show = alpha > 0f;
                if (lines[i].line.gameObject.activeSelf != show)
                {
                    lines[i].line.gameObject.SetActive(show);
                }
            }
        }

        private void OnChat(PlayerNetwork from, string text)
        {
            if (!ChatEnabled || from == null)
            {
                return;
            }
            if (Silenziati.Silenziato(from.netId))
            {
                return;  // messaggio di un giocatore che hai silenziato
            }
            // Own messages get a different name color; only the surrounding color tag is markup,
            // because the name and text pass through TestoSemplice.
            string color = ColorUtility.ToHtmlStringRGB(from == player ? OwnNameColor : NameColor);
            AddLine("<color=#" + color + ">" + TestoSemplice(from.PlayerName) + "</color>   " + TestoSemplice(text));
        }

        /// <summary>Nomi e messaggi sono testo semplice: uno spazio a larghezza
        /// zero dopo ogni '<' impedisce che vengano letti come tag.</summary>
        private static string TestoSemplice(string testo)
        {
            return string.IsNullOrEmpty(testo) ? testo : testo.Replace("<", "<\u200B");
        }

        /// <summary>Messaggio senza un PlayerNetwork da cui partire: il nome
        /// arriva già scritto.</summary>
        private void OnChatNascosto(string nome, string testo)
        {
            if (!ChatEnabled)
            {
                return;
            }
            AddLine("<color=#" + ColorUtility.ToHtmlStringRGB(NameColor) + ">" + TestoSemplice(nome) + "</color>   " + TestoSemplice(testo));
        }

        private void AddLine(string richText)
        {
            // The oldest line is destroyed before a new one is added, so the list never exceeds
            // MaxLines.
            if (lines.Count >= MaxLines)
            {
                Destroy(lines[0].line.gameObject);
                lines.RemoveAt(0);
            }

            // The width follows the layout applied last; ApplyLayout resizes existing lines when
            // it changes.
            float width = touchLayout ? TouchWidth : Width;
            // Sfondo trasparente, come il resto degli elementi di gioco.
            Image background = UiFactory.CreateImage("Messaggio", logRoot, UiSprites.RoundedRect, UiTheme.Panel, 2f);
            RectTransform lineRect = background.rectTransform;
            lineRect.sizeDelta = new Vector2(width, 32f);
            CanvasGroup group = background.gameObject.AddComponent<CanvasGroup>();
            // Lines do not block raycasts, so presses pass through the log to whatever is behind
            // it.
            group.blocksRaycasts = false;

            Text text = UiFactory.CreateText("Testo", lineRect, richText, 16, UiTheme.Text, TextAnchor.MiddleLeft);
            UiFactory.Stretch(text.rectTransform, 0f);
            text.rectTransform.offsetMin = new Vector2(12f, 4f);
            text.rectTransform.offsetMax = new Vector2(-12f, -4f);
            text.supportRichText = true;
            // The height can only be measured once the text and its insets are set.
            FitHeight(lineRect, text);

            lines.Add((lineRect, text, group, Time.time));
        }

        /// <summary>La linea si misura sul testo che ci sta davvero in quella
        /// larghezza (cachedTextGeneratorForLayout), con un'altezza minima di 32.</summary>
        private static void FitHeight(RectTransform line, Text text)
        {
            // 24 is the 12-unit left and right inset set in AddLine. The generator works in
            // pixels, hence the division by pixelsPerUnit. Example: a preferred height of 40 gives
            // max(32, 52) = 52, while 15 gives max(32, 27) = 32.
            float width = line.sizeDelta.x - 24f;
            var settings = text.GetGenerationSettings(new Vector2(width, 0f));
            float height = text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, settings)
                           / text.pixelsPerUnit;
            line.sizeDelta = new Vector2(line.sizeDelta.x, Mathf.Max(32f, height + 12f));
        }

        private void OnEndEdit(string text)
        {
            var keyboard = Keyboard.current;
            // Sending needs Enter or numpad Enter this frame, so ending the edit another way on a
            // keyboard closes without sending; in touch mode any uncancelled end of editing sends.
            bool viaEnter = keyboard != null
                && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame);
            if (!field.wasCanceled && (viaEnter || GameInput.TouchMode) && player != null)
            {
                player.SendChat(text);
            }
            // The field closes after every end of editing, whether a message was sent or not.
            Close();
        }

        private void Build(RectTransform root)
        {
            logRoot = UiFactory.CreateRect("Messaggi", root);
            logLayout = logRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            logLayout.spacing = 6f;
            // Children keep their own size: FitHeight sets each line's height, and AddLine and
            // ApplyLayout set its width.
            logLayout.childControlWidth = false;
            logLayout.childControlHeight = false;
            logLayout.childForceExpandWidth = false;
            logLayout.childForceExpandHeight = false;

            // Il campo e il suo suggerimento occupano sempre lo stesso spazio.
            Image fieldImage = UiFactory.CreateImage("Scrivi", root, UiSprites.RoundedRect, UiTheme.Button, 1.6f, true);
            fieldRect = fieldImage.rectTransform;
            Image border = UiFactory.CreateImage("Outline", fieldImage.transform, UiSprites.RoundedOutline, UiTheme.Accent, 1.6f);
            UiFactory.Stretch(border.rectTransform);

            Text text = UiFactory.CreateText("Testo", fieldImage.transform, "", 17, UiTheme.Text, TextAnchor.MiddleLeft);
            UiFactory.Stretch(text.rectTransform, 12f);
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            Text hint = UiFactory.CreateText("Suggerimento", fieldImage.transform,
                Lingua.T("Scrivi a tutti…   Invio manda   ·   Esc chiude"), 16, UiTheme.TextMuted,
                TextAnchor.MiddleLeft, FontStyle.Italic);
            UiFactory.Stretch(hint.rectTransform, 12f);

            field = fieldImage.gameObject.AddComponent<InputField>();
            field.targetGraphic = fieldImage;
            field.textComponent = text;
            field.placeholder = hint;
            field.characterLimit = 100;
            field.lineType = InputField.LineType.SingleLine;
            field.caretColor = UiTheme.Accent;
            field.selectionColor = UiTheme.AccentSoft;
            field.onEndEdit.AddListener(OnEndEdit);

            // The input starts hidden, and only Open shows it.
            fieldRect.gameObject.SetActive(false);

            UiButton chat = UiFactory.CreateIconButton("Chat", root, UiIcon.Chat, 68f);
            UiFactory.Place((RectTransform)chat.transform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-100f, -20f), new Vector2(68f, 68f));
            chat.Clicked += Open;
            touchButton = chat.gameObject;
            // Update shows the button only in touch mode with chat enabled.
            touchButton.SetActive(false);
        }

        // ---- Layout: tastiera in basso a sinistra, telefono in alto a sinistra ----

        private bool touchLayout;
        /// <summary>
        /// Safe-area margin used by the last ApplyLayout; Update compares it with TouchLeft to
        /// notice a change.
        /// </summary>
        private float touchLeft = 16f;
        /// <summary>Vero dopo il primo ApplyLayout: prima SetPaintLayout si
        /// limita a ricordare la scelta.</summary>
        private bool layoutApplied;

        /// <summary>
        /// Recomputed on every read by asking AreaSicura for the left margin of this rect, passing
        /// 16.
        /// </summary>
        private float TouchLeft => AreaSicura.MargineSinistro((RectTransform)transform, 16f);

        private void ApplyLayout(bool touch)
        {
            touchLayout = touch;
            layoutApplied = true;
            touchLeft = TouchLeft;
            if (touch)
            {
                // la chat resta in alto a sinistra, con la sua colonna
                UiFactory.Place(logRoot,
                    new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(touchLeft, -170f), new Vector2(TouchWidth, 260f));
                logLayout.childAlignment = TextAnchor.UpperLeft;
                UiFactory.Place(fieldRect,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -100f), new Vector2(560f, 52f));
            }
            else
            {
                // tastiera: in basso a sinistra; con paint aperto si sposta a
                // destra della sua colonna
                float left = paintLayout ? PaintLayoutLeft : 20f;
                UiFactory.Place(logRoot,
                    Vector2.zero, Vector2.zero,
                    new Vector2(left, 78f), new Vector2(Width, 300f));
                logLayout.childAlignment = TextAnchor.LowerLeft;
                UiFactory.Place(fieldRect,
                    Vector2.zero, Vector2.zero,
                    new Vector2(left, 20f), new Vector2(Width, 46f));
            }

            // Existing lines take the new width and are measured again, since a narrower line can
            // wrap onto more rows.
            foreach (var entry in lines)
            {
                entry.line.sizeDelta = new Vector2(touch ? TouchWidth : Width, entry.line.sizeDelta.y);
                FitHeight(entry.line, entry.text);
            }
        }
    }
}
