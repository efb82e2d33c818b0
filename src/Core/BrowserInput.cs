using System.Runtime.InteropServices;
using UnityEngine;

namespace PaintHide.Core
{
    /// <summary>
    /// Come il gioco vede il browser in cui gira. Dove la libreria JS non esiste
    /// (editor, app native) risponde come un dispositivo senza tocco.
    /// </summary>
    public static class BrowserInput
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        [DllImport("__Internal")] static extern int BrowserHasTouch();
        [DllImport("__Internal")] static extern int BrowserIsAndroid();
        [DllImport("__Internal")] static extern int BrowserIsWindowsHost();
        [DllImport("__Internal")] static extern void BrowserOpenUrl(string url);
        [DllImport("__Internal")] static extern int BrowserIsFullscreen();
        [DllImport("__Internal")] static extern int BrowserIsHomeScreenApp();
        [DllImport("__Internal")] static extern void BrowserToggleFullscreen();
        [DllImport("__Internal")] static extern float BrowserSafeInset(int side);
#endif

        public static bool IsTouchDevice
        {
            get
            {
#if UNITY_WEBGL && !UNITY_EDITOR
                return BrowserHasTouch() == 1;
#else
                return false;
#endif
            }
        }

        public static bool IsAndroid
        {
            get
            {
#if UNITY_WEBGL && !UNITY_EDITOR
                return BrowserIsAndroid() == 1;
#else
                return false;
#endif
            }
        }

        /// <summary>Apre una pagina esterna.</summary>
        public static void OpenLink(string url)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            BrowserOpenUrl(url);
#else
            Application.OpenURL(url);
#endif
        }

        public static bool IsWindows
        {
            get
            {
#if UNITY_WEBGL && !UNITY_EDITOR
                return BrowserIsWindowsHost() == 1;
#else
                return false;
#endif
            }
        }

        public static bool IsFullscreen
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            get => BrowserIsFullscreen() == 1;
#else
            get => Screen.fullScreen;
#endif
        }

        public static bool IsHomeScreenApp
        {
            get
            {
#if UNITY_WEBGL && !UNITY_EDITOR
                return BrowserIsHomeScreenApp() == 1;
#else
                return false;
#endif
            }
        }

        /// <summary>
        /// Da chiamare solo su un gesto dell'utente: il browser entra a schermo
        /// intero soltanto così.
        /// </summary>
        public static void ToggleFullscreen()
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            BrowserToggleFullscreen();
#else
            Screen.fullScreen = !Screen.fullScreen;
#endif
        }

        /// <summary>
        /// Quanto i bordi del browser coprono il contenuto, in frazione dello
        /// schermo (0-0,5); lati nell'ordine sx, dx, su, giù.
        /// </summary>
        public static float SafeInset(int side)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            return BrowserSafeInset(side);
#else
            return 0f;
#endif
        }

        /// <summary>
        /// Entra a schermo intero se non ci è già.
        /// </summary>
        public static void EnterFullscreen()
        {
            if (!IsFullscreen) ToggleFullscreen();
        }
    }
}
