/*
 * Saves and restores where the HUD buttons sit, keeping separate layouts for touch and desktop,
 * picked by GameInput.TouchMode each time a key is needed. Load reads JSON from BrowserStorage and
 * keeps it only if it parses to exactly SlotCount slots. Otherwise it builds a default layout.
 * Save writes to the same mode-dependent key. Two visibility flags are read from storage once and
 * then cached. ClampToScreen keeps a disc of a given diameter inside a screen rectangle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PaintHide.Core;

namespace PaintHide.UI
{
    /// <summary>
    /// Posizione e dimensione di uno dei pulsanti del HUD, memorizzate come frazione dello
    /// schermo: la disposizione torna identica a qualsiasi risoluzione.
    /// </summary>
    [Serializable]
    public class HudSlotLayout
    {
        public GameAction action;
        public Vector2 position;   // centro del disco, frazione dello schermo (x destra, y alto)
        public float size;         // diametro in pixel di riferimento
    }

    [Serializable]
    public class HudLayout
    {
        public List<HudSlotLayout> slots = new List<HudSlotLayout>();
    }

    /// <summary>
    /// Persistenza della disposizione dei pulsanti attivi, separata per il tocco e il desktop.
    /// </summary>
    public static class HudLayoutStore
    {
        public const int SlotCount = 6;
        public const float DefaultSize = 96f;
        public const float MinSize = 60f;
        public const float MaxSize = 160f;
        const string PrefsKey = "PaintHide.HudLayout.v1";
        const string TouchPrefsKey = "PaintHide.HudLayout.touch.v1";
        const float ReferenceWidth = 1920f;
        const float DefaultGap = 12f;
        const float DefaultCenterX = 0.45f, DefaultCenterY = 0.20f;

        const string ButtonsPrefsKey = "PaintHide.Pulsanti";
        const string HintsPrefsKey = "PaintHide.Aiuti";

        /// <summary>
        /// Null means the flag has not been read yet. The first getter call loads it from storage,
        /// and every later read comes from this cache.
        /// </summary>
        static bool? buttonsVisible, hintsVisible;

        /// <summary>
        /// This key is worked out again on every call. If TouchMode changes between Load and Save,
        /// the two calls use different stored entries.
        /// </summary>
        static string Key => GameInput.TouchMode ? TouchPrefsKey : PrefsKey;

        /// <summary>
        /// Se i pulsanti del HUD sono visibili. On di default; il valore letto resta in memoria.
        /// </summary>
        public static bool ButtonsVisible
        {
            get
            {
                if (buttonsVisible == null) buttonsVisible = BrowserStorage.GetBool(ButtonsPrefsKey, true);
                return buttonsVisible.Value;
            }
            set
            {
                buttonsVisible = value;
                BrowserStorage.SetBool(ButtonsPrefsKey, value);
            }
        }

        /// <summary>
        /// Se gli aiuti dei pulsanti sono visibili. On di default; il valore letto resta in memoria.
        /// </summary>
        public static bool HintsVisible
        {
            get
            {
                if (hintsVisible == null) hintsVisible = BrowserStorage.GetBool(HintsPrefsKey, true);
                return hintsVisible.Value;
            }
            set
            {
                hintsVisible = value;
                BrowserStorage.SetBool(HintsPrefsKey, value);
            }
        }

        public static HudLayout Load()
        {
            try
            {
                string json = BrowserStorage.Get(Key);
                if (!string.IsNullOrEmpty(json))
                {
                    HudLayout loaded = JsonUtility.FromJson<HudLayout>(json);
                    // Parsed layouts with any other slot count are thrown away, and so are empty
                    // or unparsable data. All of these cases end in CreateDefault.
                    if (loaded != null && loaded.slots != null && loaded.slots.Count == SlotCount) return loaded;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Disposizione dei pulsanti non leggibile, uso quella predefinita: " + e.Message);
            }
            return CreateDefault();
        }

        public static void Save(HudLayout layout)
        {
            string json = JsonUtility.ToJson(layout);
            BrowserStorage.Set(Key, json);
        }

        /// <summary>Coordinate come frazione dello schermo, indipendenti dalla risoluzione.</summary>
        public static HudLayout CreateDefault()
        {
            return GameInput.TouchMode ? CreateTouchDefault() : CreateDesktopDefault();
        }

        static HudLayout CreateTouchDefault()
        {
            // The reference screen is 640 units tall at 16:9 (640 × 16 / 9 ≈ 1137.78). The pad
            // anchor sits 104 units in from the right and bottom edges.
            Vector2 screen = new Vector2(1137.7778f, 640f);
            Vector2 pad = new Vector2(screen.x - 104f, 104f);
            const float arc = 272f;                        // raggio dell'arco
            GameAction[] arcActions = { GameAction.Freeze, GameAction.PaintMode, GameAction.PoseWheel, GameAction.Eyedropper, GameAction.Fill };
            HudLayout layout = new HudLayout();
            // The number of slots comes from GameActions.Defaults, not SlotCount. Load only
            // accepts the saved result if the two agree.
            foreach (GameAction action in GameActions.Defaults)
            {
                // Actions missing from arcActions get order −1. They stay on the pad centre at
                // size 124, while arc actions are size 92.
                int order = Array.IndexOf(arcActions, action);
                Vector2 center = pad;
                if (order >= 0)
                {
                    // The angle is spread evenly from 180° (left of the pad) to 90° (above it).
                    // For example, Freeze at order 0 gets centre (761.78, 104), which is about
                    // (0.670, 0.163) as a screen fraction.
                    float angle = Mathf.Lerp(180f, 90f, order / (arcActions.Length - 1f)) * Mathf.Deg2Rad;
                    center = pad + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * arc;
                }
                layout.slots.Add(new HudSlotLayout
                {
                    action = action,
                    position = new Vector2(center.x / screen.x, center.y / screen.y),
                    size = order >= 0 ? 92f : 124f
                });
            }
            return layout;
        }

        static HudLayout CreateDesktopDefault()
        {
            HudLayout layout = new HudLayout();
            // Step = (96 + 12) / 1920 = 0.05625 of the screen width. With six slots, startX = 0.45
            // − 0.05625 × 2.5 = 0.309375, so the last centre is at 0.590625.
            float step = (DefaultSize + DefaultGap) / ReferenceWidth;
            // La riga è centrata su DefaultCenterX.
            float startX = DefaultCenterX - step * (SlotCount - 1) * 0.5f;
            // This reads Defaults[0] to Defaults[SlotCount − 1], so Defaults must have at least
            // SlotCount entries.
            for (int i = 0; i < SlotCount; i++)
            {
                layout.slots.Add(new HudSlotLayout
                {
                    action = GameActions.Defaults[i],
                    position = new Vector2(startX + step * i, DefaultCenterY),
                    size = DefaultSize
                });
            }
            return layout;
        }

        public static Vector2 ClampToScreen(Vector2 center, float size, Vector2 screenSize)
        {
            float margin = size * 0.5f;
            // Mathf.Max keeps the upper bound at or above the margin. On a screen smaller than the
            // disc, the centre is pinned to the margin. For example, size 96 on a 1920-wide screen
            // limits x to the range 48 to 1872.
            return new Vector2(Mathf.Clamp(center.x, margin, Mathf.Max(margin, screenSize.x - margin)),
                               Mathf.Clamp(center.y, margin, Mathf.Max(margin, screenSize.y - margin)));
        }
    }
}
