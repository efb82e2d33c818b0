using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;

namespace PaintHide.Core
{
    /// <summary>
    /// Memoria che resta nel browser tra una visita e l'altra. Dove la libreria JS
    /// non esiste (editor, server) si appoggia a PlayerPrefs.
    /// </summary>
    public static class BrowserStorage
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        [DllImport("__Internal")] static extern string BrowserStorageGet(string key);
        [DllImport("__Internal")] static extern void BrowserStorageSet(string key, string value);
        [DllImport("__Internal")] static extern int BrowserCopyToClipboard(string text);
        [DllImport("__Internal")] static extern int BrowserCanPrompt();
        [DllImport("__Internal")] static extern void BrowserPromptAsync(string messaggio, string objectName, string methodName);
#endif

        public static string Get(string key)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            return BrowserStorageGet(key);
#else
            return PlayerPrefs.GetString(key, "");
#endif
        }

        public static void Set(string key, string value)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            BrowserStorageSet(key, value);
#else
            PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
#endif
        }

        /// <summary>Cancella la chiave del tutto, non la mette a stringa vuota.</summary>
        public static void Cancella(string key)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            BrowserStorageSet(key, null);
#else
            if (!PlayerPrefs.HasKey(key)) return;
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
#endif
        }

        /// <summary>
        /// Accetta sia il nuovo "0"/"1" sia il vecchio 0/1 di PlayerPrefs, così
        /// non serve convertire niente tra le versioni.
        /// </summary>
        public static bool GetBool(string key, bool fallback)
        {
            string v = Get(key);
            if (v == "1") return true;
            if (v == "0") return false;
            return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetInt(key) == 1 : fallback;
        }

        public static void SetBool(string key, bool value) => Set(key, value ? "1" : "0");

        public static int GetInt(string key, int fallback)
        {
            if (!int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                return PlayerPrefs.GetInt(key, fallback);
            return v;
        }

        public static void SetInt(string key, int value)
            => Set(key, value.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Cultura invariante e formato round-trip: altrimenti "0.4" o "0,4"
        /// dipenderebbe dalla lingua del sistema.
        /// </summary>
        public static float GetFloat(string key, float fallback)
        {
            if (!float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return PlayerPrefs.GetFloat(key, fallback);
            return v;
        }

        public static void SetFloat(string key, float value)
            => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

        /// <summary>
        /// Copia il testo negli appunti. Restituisce false se il browser non lo ha permesso.
        /// </summary>
        public static bool Copy(string text)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            return BrowserCopyToClipboard(text) == 1;
#else
            GUIUtility.systemCopyBuffer = text;
            return true;
#endif
        }

        public static bool CanPrompt
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            get => BrowserCanPrompt() == 1;
#else
            get => false;
#endif
        }

        /// <summary>
        /// Chiede un testo con il dialogo del browser senza bloccare: la risposta
        /// arriva più tardi a PromptDone su `Bacheca`. Restituisce sempre null.
        /// </summary>
        public static string Prompt(string message)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            BrowserPromptAsync(message, "Bacheca", "PromptDone");
            return null;
#else
            return null;
#endif
        }
    }
}
