using Mirror;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Sul telefono mettere il gioco in pausa (tasto home, schermo spento) può far cadere la connessione
    /// e il giocatore che torna si ritroverebbe fuori dal gioco. Al ritorno il gioco ricontrolla per
    /// qualche secondo il collegamento e, se è caduto, si ricollega.
    /// </summary>
    public class PausaApp : MonoBehaviour
    {
        /// <summary>Quanto resto in attesa dopo essere tornato nel gioco: oltre, non ricontrollo più il collegamento.</summary>
        private const float SecondiDopoIlRitorno = 15f;

        private bool eraOnline;
        private float pausaDal;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Avvia()
        {
            // Only phones get the watcher; on other platforms nothing is created.
            if (!Core.Piattaforma.Telefono) { return; }   // serve solo sul telefono
            GameObject guardiano = new GameObject("Pausa app");
            DontDestroyOnLoad(guardiano);
            guardiano.AddComponent<PausaApp>();
        }

        private void OnApplicationPause(bool inPausa)
        {
            PaintHideNetworkManager gestore = PaintHideNetworkManager.Instance;
            if (inPausa)
            {
                // Only a session that was really online, and not being left on purpose, is
                // restored after the pause.
                eraOnline = gestore != null && gestore.InGiocoOnline;   // le uscite chieste dal pulsante Esci sono gestite da lui
                pausaDal = Time.realtimeSinceStartup;
                return;
            }
            if (!eraOnline) { return; }
            eraOnline = false;
            Debug.Log($"[PaintHide] Di nuovo nel gioco dopo {Time.realtimeSinceStartup - pausaDal:0} s di pausa");
            // Each resume restarts the check, so only one check runs after repeated pauses.
            StopAllCoroutines();   // un solo controllo alla volta se la pausa si ripete
            StartCoroutine(ControllaIlCollegamento());
        }

        private System.Collections.IEnumerator ControllaIlCollegamento()
        {
            float fine = Time.realtimeSinceStartup + SecondiDopoIlRitorno;
            while (Time.realtimeSinceStartup < fine)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                PaintHideNetworkManager gestore = PaintHideNetworkManager.Instance;
                if (gestore == null) { yield break; }   // siamo fuori dal gioco: niente da controllare
                // During a server change the connection is briefly down by design, so it is not
                // taken for a dropped link.
                if (!NetworkClient.active && !gestore.InTrasferimento)
                {
                    gestore.Ricollegati();
                    yield break;
                }
            }
        }
    }
}
