using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace PaintHide.Net
{
    /// <summary>
    /// Salvataggio su file (JSON), uno per account: i dati sopravvivono al riavvio del
    /// processo e a un aggiornamento del programma. Lettura a prova di scrittura
    /// interrotta: si scrive su un file provvisorio che poi diventa quello buono in
    /// un'unica operazione, e se quello buono risulta illeggibile si riprova da quello
    /// di backup.
    /// </summary>
    public class ProfileStore : IProfileStore
    {
        private readonly string folder;
        public string Location => folder;

        /// <summary>Il salvataggio e' su un volume inserito nella macchina. False significa che i dati stanno nella
        /// memoria effimera del server e vanno tutti persi a ogni riavvio, uscita di un account compresa: e' il caso
        /// del Railway senza volume, finche' i dati stavano li'.</summary>
        public bool OnVolume { get; }

        public ProfileStore()
        {
            // Cartella sul server: il suo volume se c'e', o PAINTHIDE_DATA_DIR se il volume
            // e' montato da un'altra parte.
            string dalCartella = Environment.GetEnvironmentVariable("PAINTHIDE_DATA_DIR");
            string dalVolume = Environment.GetEnvironmentVariable("RAILWAY_VOLUME_MOUNT_PATH");
            // An explicit PAINTHIDE_DATA_DIR wins over the volume mount path; only when neither is
            // set does the store fall back to the local persistent data path.
            string base_ = !string.IsNullOrEmpty(dalCartella) ? dalCartella : !string.IsNullOrEmpty(dalVolume) ? dalVolume : Application.persistentDataPath;
            // True exactly when one of the two environment variables chose the base folder, so the
            // fallback path always reports false.
            OnVolume = !string.IsNullOrEmpty(dalCartella) || !string.IsNullOrEmpty(dalVolume);
            folder = Path.Combine(base_, "profili");
            // Creating the folder up front lets Save write its temporary file without checking
            // that the folder exists.
            Directory.CreateDirectory(folder);
        }

        private string PathFor(string hash) => Path.Combine(folder, hash + ".json");

        public ProfileData Load(string hash)
        {
            string file = PathFor(hash);
            // L'ultimo salvataggio buono, e se non si legge quello un eventuale aggiornamento
            // interrotto tra lo scriverlo e il metterlo al suo posto.
            foreach (string usa in new[] { file, file + ".bak", file + ".tmp" })
            {
                if (!File.Exists(usa)) continue;
                try
                {
                    var data = JsonUtility.FromJson<ProfileData>(File.ReadAllText(usa, Encoding.UTF8));
                    // A file that parses to nothing counts as unreadable, and the next candidate
                    // is tried.
                    if (data == null) continue;
                    // Every loaded profile goes through Sanitize, whichever of the three files it
                    // came from.
                    data.Sanitize();
                    return data;
                }
                catch (Exception e) { Debug.LogWarning($"[Profili] File illeggibile {Path.GetFileName(usa)}: {e.Message}"); }
            }
            // Null means none of the three files exists or can be read, and the caller has to
            // treat the account as new.
            return null;
        }

        public void Save(string hash, ProfileData data)
        {
            string file = PathFor(hash);
            string tmp = file + ".tmp";
            byte[] testo = Encoding.UTF8.GetBytes(JsonUtility.ToJson(data, true));
            // FileMode.Create truncates a temporary file left over from an earlier failed save, so
            // no stale tail can survive.
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                f.Write(testo, 0, testo.Length);
                f.Flush(true); // sul disco davvero, non in una cache del sistema
            }
            // For the first save there is nothing to replace, so a plain move is enough and no
            // backup is made.
            if (!File.Exists(file)) File.Move(tmp, file);
            else
            {
                // Sul buono invece di cancellarlo prima: se la sostituzione si interrompe, i
                // dati del giocatore non erano comunque sull'unico esemplare.
                try { File.Replace(tmp, file, file + ".bak"); }
                catch (Exception) { File.Copy(file, file + ".bak", true); File.Delete(file); File.Move(tmp, file); }
            }
        }

        public void Delete(string hash)
        {
            string file = PathFor(hash);
            // The backup and temporary files go too, otherwise Load would bring back a deleted
            // profile from them.
            foreach (string f in new[] { file, file + ".bak", file + ".tmp" })
                if (File.Exists(f)) File.Delete(f);
        }
    }
}
