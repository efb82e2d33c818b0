using System;
using System.IO;
using System.Threading.Tasks;
using PaintHide.Game;
using UnityEngine;

namespace PaintHide.Bot
{
    /// <summary>
    /// I colori di una mappa come si vedono in gioco, con l'illuminazione già dentro,
    /// salvati in un file per mappa nella cartella accanto a quella dei dati.
    ///
    /// <para>
    /// Un valore per ogni cella da dieci centimetri e asse della faccia. Le chiavi sono ordinate
    /// e scritte come differenze in LEB128, seguite dai colori sRGB e dal numero di campioni.
    /// Il file si legge in sfondo la prima volta che serve; se la mappa non corrisponde più
    /// alla firma del file, la tabella si spegne e si torna alla stima della luce.
    /// </para>
    /// </summary>
    public static class BotColoriCotti
    {
        /// <summary>Nome della cartella dei file, accanto alla cartella dei dati.</summary>
        public const string NomeCartella = "ColoriBot";

        /// <summary>
        /// Written first in every file; if this value or the version does not match, the header is
        /// rejected.
        /// </summary>
        const int Magia = 0x314B4850; // "PHK1"
        public const int VersioneFormato = 1;

        /// <summary>Peso delle otto celle attorno, usate solo se la cella colpita e le due
        /// lungo la normale non hanno campioni.</summary>
        const float PesoAnello = 0.35f;

        /// <summary>
        /// Every value turns the snapshot on except the exact string "0".
        /// </summary>
        public static bool Attivi = Environment.GetEnvironmentVariable("PAINTHIDE_COLORI_COTTI") != "0";

        public sealed class Intestazione
        {
            public string Id;
            public string Stamp;
            public string Impronta;
            public string Grafica;
            public int Indice;
            public int Firma;
            public int Celle;
            public long Data;
        }

        public sealed class Tabella
        {
            public Intestazione Testa;
            public long[] Chiavi;
            public byte[] Rgb;
            public byte[] Campioni;
            internal int Mappa;
            internal string Id;
            internal string File;
            internal string Errore;
            internal bool Controllata;
            internal bool Spenta;

            public int Celle => Chiavi?.Length ?? 0;

            /// <summary>Media pesata della cella colpita e delle due lungo la normale; se sono vuote,
            /// delle otto celle attorno sul piano della faccia.</summary>
            public bool Cerca(Vector3 punto, Vector3 normale, out Color colore, out float campioni)
            {
                colore = Color.gray;
                campioni = 0f;
                if (Chiavi == null || Chiavi.Length == 0) return false;

                // Cells are 10 cm wide; Floor keeps points just below zero in cell -1 rather than
                // 0.
                Vector3Int cella = Vector3Int.FloorToInt(punto / 0.1f);
                int asse = BotMemoria.Asse(normale);
                // The axis index is assumed to pair faces as 0–1 for x, 2–3 for y and 4–5 for z,
                // so that both sides of one wall use the same neighbour directions.
                Vector3Int lungoNormale = asse < 2 ? Vector3Int.right : asse < 4 ? Vector3Int.up : new Vector3Int(0, 0, 1);
                Vector3Int tangente1 = asse < 2 ? Vector3Int.up : Vector3Int.right;
                Vector3Int tangente2 = asse < 4 ? new Vector3Int(0, 0, 1) : Vector3Int.up;

                Vector3 somma = Vector3.zero;
                Somma(cella, asse, 1f, ref somma, ref campioni);
                Somma(cella + lungoNormale, asse, 1f, ref somma, ref campioni);
                Somma(cella - lungoNormale, asse, 1f, ref somma, ref campioni);
                if (campioni <= 0f)
                {
                    for (int i = -1; i <= 1; i++)
                        for (int j = -1; j <= 1; j++)
                            if (i != 0 || j != 0)
                                Somma(cella + tangente1 * i + tangente2 * j, asse, PesoAnello, ref somma, ref campioni);
                }
                if (campioni <= 0f) return false;

                somma /= campioni;
                colore = new Color(somma.x, somma.y, somma.z).gamma;
                return true;
            }

            void Somma(Vector3Int cella, int asse, float peso, ref Vector3 somma, ref float campioni)
            {
                // Chiavi must be sorted in ascending order for the binary search to work; Leggi
                // rebuilds them that way by adding up non-negative deltas.
                int indice = Array.BinarySearch(Chiavi, BotMemoria.ChiaveColore(cella, asse));
                if (indice < 0) return;
                float quanti = Campioni[indice] * peso;
                // The channels are averaged in linear space, weighted by the sample count times
                // the ring weight.
                somma += new Vector3(Lineare[Rgb[indice * 3]], Lineare[Rgb[indice * 3 + 1]], Lineare[Rgb[indice * 3 + 2]]) * quanti;
                campioni += quanti;
            }
        }

        /// <summary>Da byte sRGB a valore lineare.</summary>
        readonly static float[] Lineare = CreaLineare();

        /// <summary>
        /// int.MinValue means no read is in progress; any other value is the index of the map being
        /// loaded.
        /// </summary>
        static int inLettura = int.MinValue;
        static Tabella attuale;
        /// <summary>
        /// This is written by the background task and picked up on the calling thread inside
        /// Prepara, so attuale is only ever set there.
        /// </summary>
        static volatile Tabella arrivata;
        static string cartella;

        static float[] CreaLineare()
        {
            float[] tavola = new float[256];
            for (int i = 0; i < 256; i++) tavola[i] = Mathf.GammaToLinearSpace(i / 255f);
            return tavola;
        }

        static public string Cartella
        {
            get
            {
                if (cartella == null)
                    cartella = Path.GetFullPath(Path.Combine(Application.dataPath, "..", NomeCartella));
                return cartella;
            }
        }
        public static string FileDi(string cartellaFile, string id) => Path.Combine(cartellaFile, id + ".bin");

        /// <summary>Identificativo di una mappa: il nome della sua scena senza il prefisso "Mappa_",
        /// che non dipende dall'ordine delle scene nel progetto.</summary>
        public static string IdDi(MappaInfo info)
        {
            string nome = info.gameObject.scene.name;
            return nome.StartsWith("Mappa_", StringComparison.Ordinal) ? nome.Substring("Mappa_".Length) : nome;
        }

        /// <summary>
        /// Il file della mappa si legge in un task di sfondo la prima volta che un bot guarda
        /// dentro una mappa. Durante la lettura <see cref="Colore"/> ritorna falso e
        /// <see cref="BotColori"/> dà quello di sempre.<para/>
        /// Se il file manca non si lancia nulla.
        /// </summary>
        public static void Prepara(int indice)
        {
            if (!Attivi || indice < 0) return;

            Tabella pronta = arrivata;
            if (pronta != null)
            {
                arrivata = null;
                inLettura = int.MinValue;
                if (pronta.Mappa == indice) { attuale = pronta; Annuncia(pronta); }
            }

            if (attuale != null && attuale.Mappa == indice) { Controlla(attuale); return; }
            if (inLettura != int.MinValue) return;

            MappaInfo info = MappaInfo.Trova(indice);
            if (info == null) return;
            string id = IdDi(info);
            string file = FileDi(Cartella, id);
            // Clearing attuale first means that during the read Colore returns false and does not
            // use the previous map's table.
            attuale = null;
            inLettura = indice;
            Task.Run(() =>
            {
                Tabella tabella;
                // A missing or bad-header file becomes an empty table, with no keys, so Annuncia
                // reports it and no new read is started for this map.
                try { tabella = Leggi(file) ?? new Tabella(); }
                catch (Exception ex) { tabella = new Tabella { Errore = ex.Message }; }
                tabella.Mappa = indice;
                tabella.Id = id;
                tabella.File = file;
                arrivata = tabella;
            });
        }

        public static void Dimentica() => attuale = null;

        /// <summary>False se non c'è una tabella per la mappa, è spenta o non è ancora arrivata: si usa il giro di sempre.</summary>
        public static bool Colore(Vector3 punto, Vector3 normale, out Color colore, out float campioni)
        {
            colore = Color.gray;
            campioni = 0f;
            Tabella tabella = attuale;
            if (!Attivi || tabella == null || tabella.Spenta || tabella.Chiavi == null) return false;
            GameRound partita = GameRound.Instance;
            // The table is used only while the round is on the map it was loaded for.
            if (partita == null || partita.CurrentMap != tabella.Mappa) return false;
            return tabella.Cerca(punto, normale, out colore, out campioni);
        }

        /// <summary>Scrive nel log l'esito della lettura.</summary>
        static void Annuncia(Tabella tabella)
        {
            if (tabella.Errore != null) { Debug.LogWarning($"[Bot] Colori veri di {tabella.Id} non letti ({tabella.Errore}): i bot useranno la stima della luce"); return; }
            if (tabella.Chiavi == null) { Debug.Log($"[Bot] Colori veri di {tabella.Id} mancanti ({tabella.File}): i bot useranno la stima della luce"); return; }
            Debug.Log($"[Bot] Colori veri di {tabella.Id}: {tabella.Celle:N0} punti (foto del " +
                $"{DateTimeOffset.FromUnixTimeSeconds(tabella.Testa.Data).ToLocalTime():yyyy-MM-dd HH:mm}, grafica {tabella.Testa.Grafica})");
        }

        static void Controlla(Tabella tabella)
        {
            if (tabella.Controllata || tabella.Chiavi == null) return;
            BotGriglia griglia = BotNavigazione.Griglia(tabella.Mappa);
            // The signature check waits until the map's navigation grid is complete; until then
            // the table is used without being checked.
            if (griglia == null || !griglia.Completa) return;
            tabella.Controllata = true;
            if (BotMemoria.StessaMappa(tabella.Testa.Firma, griglia.Conteggio)) return;
            tabella.Spenta = true;
            Debug.LogWarning($"[Bot] Colori veri di {tabella.Id} non usati: la mappa è cambiata ({griglia.Conteggio} posti invece di " +
                $"{tabella.Testa.Firma}). Vanno rifatti: PaintHide → Bot → Colori veri, poi la build del server");
        }

        #region Formato del file

        public static void Scrivi(string file, Intestazione testa, long[] chiavi, byte[] rgb, byte[] campioni)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The data is written to a temporary file and then moved into place, so a reader never
            // sees a half-written file.
            string temporaneo = file + ".tmp";
            using (BinaryWriter scrittore = new BinaryWriter(File.Create(temporaneo)))
            {
                scrittore.Write(Magia);
                scrittore.Write(VersioneFormato);
                scrittore.Write(testa.Id ?? "");
                scrittore.Write(testa.Indice);
                scrittore.Write(testa.Stamp ?? "");
                scrittore.Write(testa.Impronta ?? "");
                scrittore.Write(testa.Firma);
                scrittore.Write(testa.Grafica ?? "");
                scrittore.Write(testa.Data);
                scrittore.Write(chiavi.Length);
                long prima = 0;
                foreach (long chiave in chiavi)   // ordinate: si scrive la differenza in LEB128
                {
                    // Keys must be sorted in ascending order so every delta is non-negative. The
                    // first delta is taken from 0. For example, a delta of 300 is written as the
                    // bytes 0xAC 0x02.
                    ulong delta = (ulong)(chiave - prima);
                    prima = chiave;
                    while (delta >= 128) { scrittore.Write((byte)(delta | 128)); delta >>= 7; }
                    scrittore.Write((byte)delta);
                }
                // rgb must hold at least three bytes per key and campioni at least one per key.
                scrittore.Write(rgb, 0, chiavi.Length * 3);
                scrittore.Write(campioni, 0, chiavi.Length);
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(temporaneo, file);
        }

        static Intestazione LeggiIntestazione(BinaryReader lettore)
        {
            // The reader and writer order must match field for field; Celle is read from the count
            // that follows Data.
            if (lettore.ReadInt32() != Magia || lettore.ReadInt32() != VersioneFormato) return null;
            return new Intestazione
            {
                Id = lettore.ReadString(), Indice = lettore.ReadInt32(), Stamp = lettore.ReadString(),
                Impronta = lettore.ReadString(), Firma = lettore.ReadInt32(),
                Grafica = lettore.ReadString(), Data = lettore.ReadInt64(), Celle = lettore.ReadInt32(),
            };
        }

        public static Intestazione LeggiIntestazione(string file)
        {
            if (!File.Exists(file)) return null;
            try { using (BinaryReader lettore = new BinaryReader(File.OpenRead(file))) return LeggiIntestazione(lettore); }
            catch (Exception) { return null; }
        }

        public static Tabella Leggi(string file)
        {
            if (!File.Exists(file)) return null;
            using (BinaryReader lettore = new BinaryReader(new MemoryStream(File.ReadAllBytes(file))))
            {
                Intestazione testa = LeggiIntestazione(lettore);
                // The cap of 50 million cells stops a damaged count from allocating without limit;
                // a stream that runs out throws EndOfStreamException, which Prepara catches.
                if (testa == null || testa.Celle < 0 || testa.Celle > 50_000_000) return null;
                long[] chiavi = new long[testa.Celle];
                long prima = 0;
                for (int i = 0; i < chiavi.Length; i++)
                {
                    ulong delta = 0; int spinta = 0;
                    while (true) { byte valore = lettore.ReadByte(); delta |= (ulong)(valore & 127) << spinta; if (valore < 128) break; spinta += 7; }
                    prima += (long)delta;
                    chiavi[i] = prima;
                }
                byte[] rgb = lettore.ReadBytes(testa.Celle * 3);
                byte[] campioni = lettore.ReadBytes(testa.Celle);
                if (rgb.Length != testa.Celle * 3 || campioni.Length != testa.Celle) return null;
                return new Tabella { Testa = testa, Chiavi = chiavi, Rgb = rgb, Campioni = campioni };
            }
        }

        #endregion
    }
}
