using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace PaintHide.Core
{
    /// <summary>
    /// Le impostazioni grafiche del gioco: livello, nitidezza, ombre, ombre
    /// negli angoli, bordi lisci e limite dei fotogrammi. Si leggono e si
    /// salvano nella memoria del browser e si applicano alla pipeline.
    /// </summary>
    public static class QualitaGrafica
    {
        public enum Livello
        {
            Bassa,
            Media,
            Alta,
            Ultra,
            Personalizzata,
        }

        public enum Ombre
        {
            Spente,
            Basse,
            Medie,
            Alte,
            Ultra
        }

        /// <summary>La scala di risoluzione: 0,5 è metà risoluzione, 1 è piena.</summary>
        public const float NitidezzaMinima = 0.5f;
        public const float NitidezzaMassima = 1f;

        public enum Bordi
        {
            No,
            FXAA,
            SMAA,
            MSAA,
        }

        /// <summary>Il limite dei fotogrammi: Schermo segue il monitor.</summary>
        public enum Fps
        {
            Schermo,
            Fps120,
            Fps60,
            Fps30,
        }

        /// <summary>
        /// Old index key, read only on the computer when no level has been saved.
        /// </summary>
        const string ChiaveVecchia = "qualitaGrafica"; // Bassa / Media / Alta, in indice
        const string ChiaveLivello = "grafica.livello";
        const string ChiaveNitidezza = "grafica.nitidezza";
        const string ChiaveOmbre = "grafica.ombre";
        const string ChiaveAngoli = "grafica.angoli";
        const string ChiaveBordi = "grafica.bordi";
        const string ChiaveFps = "grafica.fps";
        const string ChiaveAutomatica = "grafica.automatica";

        /// <summary>Si sceglie dal menu; sul telefono parte dalla qualità adatta al dispositivo.</summary>
        public static Livello Qualita { get; private set; } = Livello.Alta;

        /// <summary>La scala di risoluzione della scena.</summary>
        public static float Nitidezza { get; private set; } = 1f;

        public static Ombre OmbreScelte { get; private set; } = Ombre.Alte;
        public static bool Angoli { get; private set; } = true;

        public static Bordi BordiScelti { get; private set; } = Bordi.No;
        public static Fps LimiteFps { get; private set; } = Fps.Schermo;

        static readonly FieldInfo CampoMorbide =
            typeof(UniversalRenderPipelineAsset).GetField("m_SoftShadowsSupported",
                BindingFlags.Instance | BindingFlags.NonPublic);

        static bool Applicabile =>
            !Application.isEditor && !Application.isBatchMode;

        public static bool ProvaMenu;

        /// <summary>Telefono: il gestore abbassa da solo la grafica mentre
        /// il gioco arranca, finché il giocatore non sceglie a mano.</summary>
        public static bool Automatica { get; private set; }

        public static bool Disponibile => true;

        /// <summary>Le ombre negli angoli costano un passaggio in più sullo
        /// schermo: sul telefono non si offrono.</summary>
        public static bool AngoliDisponibili => !Piattaforma.Telefono;

        /// <summary>Le mappe ad alta risoluzione: solo su un telefono forte.
        /// «-mappeHD» e «-mappeLeggere» le forzano.</summary>
        public static bool MappeHD
        {
            get
            {
                if (mappeHD.HasValue) return mappeHD.Value;
                // "-mappeLeggere" wins over "-mappeHD"; off the phone the answer is always false.
                bool hd = Piattaforma.Telefono && !Piattaforma.HaOpzione("-mappeLeggere") &&
                          (Piattaforma.HaOpzione("-mappeHD") ||
                           TelefonoForte(SystemInfo.graphicsDeviceName, SystemInfo.systemMemorySize));
                // Computed once and kept for the rest of the session.
                mappeHD = hd;
                return hd;
            }
        }
        static bool? mappeHD;

        /// <summary>Il telefono è forte con almeno 6600 MB di memoria e una
        /// qualità adatta almeno Alta.</summary>
        public static bool TelefonoForte(string scheda, int memoria) =>
            memoria >= 6600 && LivelloDelTelefono(scheda, memoria) >= Livello.Alta;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LivelloDelSito()
        {
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Avvia()
        {
            // In the editor and batch mode nothing is read or applied; the defaults above stay in
            // place.
            if (!Applicabile) return;

            Leggi();
            Applica();

            // Ogni scena nuova ha la sua camera: le si riapplicano i bordi.
            SceneManager.sceneLoaded += (_, __) => ApplicaCamera();

            if (!Piattaforma.Telefono) return;

            Debug.Log($"[PaintHide] Telefono: scheda video \"{SystemInfo.graphicsDeviceName}\", " +
                      $"memoria {SystemInfo.systemMemorySize} MB " +
                      $"→ qualità adatta {LivelloDelTelefono()}, mappe HD {MappeHD}, " +
                      $"automatica {Automatica}");

            // The manager is not created during measuring or diagnostic runs, so it cannot change
            // the level being measured.
            if (Automatica && !Piattaforma.HaOpzione("-misura") &&
                !Piattaforma.HaOpzione("-diagnosi"))
            {
                var gestore = new GameObject("Qualità automatica");
                // Survives scene changes so monitoring is not reset with each scene.
                Object.DontDestroyOnLoad(gestore);
                gestore.AddComponent<QualitaAutomatica>();
            }
        }

        /// <summary>La qualità adatta a questo dispositivo.</summary>
        static Livello LivelloDelTelefono() =>
            LivelloDelTelefono(SystemInfo.graphicsDeviceName, SystemInfo.systemMemorySize);

        /// <summary>La qualità adatta dalla scheda (o, se non è in tabella, dalla
        /// memoria); con la scheda nota la memoria fa da tetto.</summary>
        public static Livello LivelloDelTelefono(string scheda, int memoria)
        {
            Livello? dellaScheda = LivelloDellaScheda(scheda);
            if (!dellaScheda.HasValue)
                return memoria < 4600 ? Livello.Bassa : (memoria < 6600 ? Livello.Media : Livello.Alta);
            Livello per_memoria = memoria < 4600 ? Livello.Media
                : memoria < 6600 ? Livello.Alta : Livello.Ultra;
            // With the chip known, the lower of the two levels wins. An Adreno 830 with 5000 MB of
            // memory gets Ultra from the chip and Alta from the memory, so Alta.
            return dellaScheda.Value < per_memoria ? dellaScheda.Value : per_memoria;
        }

        /// <summary>La qualità adatta alla scheda grafica; le famiglie non
        /// riconosciute restano alla memoria.</summary>
        static Livello? LivelloDellaScheda(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return null;
            // Qualcomm Adreno: la serie, poi due cifre del modello.
            var adreno = Regex.Match(nome, @"Adreno\D*(\d)(\d\d)");
            if (adreno.Success)
            {
                // The pattern takes the first digit as the series and the next two as the model,
                // so "Adreno (TM) 740" gives series 7 and model 40, hence Ultra.
                int serie = int.Parse(adreno.Groups[1].Value), modello = int.Parse(adreno.Groups[2].Value);
                return serie switch
                {
                    >= 9 => Livello.Ultra,
                    8 => modello >= 20 ? Livello.Ultra : Livello.Alta,
                    7 => modello < 10 ? Livello.Bassa                        // 702, 706
                         : modello < 20 ? Livello.Media                      // 710, 712
                         : modello < 30 ? Livello.Alta                       // 720, 725
                         : Livello.Ultra,                                    // 730 in su
                    6 => modello < 50 ? (modello < 20 ? Livello.Bassa : Livello.Media)
                         : Livello.Alta,                                     // 650 e 660
                    _ => Livello.Bassa,
                };
            }
            // Arm Immortalis e Mali: la serie G, e il numero dopo, i core.
            if (nome.IndexOf("Immortalis", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return Livello.Ultra;
            var mali = Regex.Match(nome, @"Mali\W*G(\d+)(?:\D+(\d+))?",
                RegexOptions.IgnoreCase);
            if (mali.Success)
            {
                int g = int.Parse(mali.Groups[1].Value);
                // With no core count in the name, mp is zero and every branch that depends on it
                // falls to its lower level.
                int mp = mali.Groups[2].Success ? int.Parse(mali.Groups[2].Value) : 0;
                // Three-digit G numbers: G710 gives Ultra; G610 with at least five cores Alta,
                // otherwise Media; lower hundreds Bassa.
                if (g >= 100) return g >= 700 ? Livello.Ultra : g >= 600 ? (mp >= 5 ? Livello.Alta : Livello.Media) : Livello.Bassa;  // G710, G610
                if (g >= 76) return mp >= 7 ? Livello.Alta : Livello.Media;   // G76, G77, G78
                if (g >= 68) return mp >= 4 ? Livello.Media : Livello.Bassa;   // G68
                return Livello.Bassa;
            }
            // This catches only Mali names the pattern above did not match.
            if (nome.IndexOf("Mali", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return Livello.Bassa;              // Mali non riconosciuto: prudenza Bassa
            var xclipse = Regex.Match(nome, @"Xclipse\D*(\d)(\d\d)",
                RegexOptions.IgnoreCase);
            if (xclipse.Success)
            {
                int serie = int.Parse(xclipse.Groups[1].Value), modello = int.Parse(xclipse.Groups[2].Value);
                return serie >= 9 ? Livello.Ultra
                     : serie == 5 && modello >= 40 ? Livello.Alta   // serie 540 in su
                     : Livello.Media;
            }
            if (nome.IndexOf("PowerVR", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return Livello.Bassa;
            return null;
        }

        static void Leggi()
        {
            // Il telefono parte dalla qualità adatta al dispositivo; il
            // computer dalla vecchia chiave, spostata di un livello.
            Livello dellaScheda = Piattaforma.Telefono
                ? LivelloDelTelefono()
                : (Livello)(BrowserStorage.GetInt(ChiaveVecchia, (int)Livello.Media) + 1);

            // Il gestore resta acceso finché non c'è un livello salvato;
            // il giocatore lo spegne dai bottoni.
            Automatica = Piattaforma.Telefono &&
                         BrowserStorage.GetBool(ChiaveAutomatica,
                             BrowserStorage.GetInt(ChiaveLivello, -1) < 0);

            // The clamp keeps a corrupted or out-of-range stored value inside the enum.
            Livello livello = (Livello)Mathf.Clamp(
                BrowserStorage.GetInt(ChiaveLivello, (int)dellaScheda), 0, (int)Livello.Personalizzata);

            // "-qualita=…": la prova a qualità fissa.
            if (System.Enum.TryParse(Piattaforma.ArgomentoRiga("-qualita"), true, out Livello prova)
                && prova < Livello.Personalizzata)
            { livello = prova; Automatica = Piattaforma.Telefono; }

            // Personalizzata has no preset: Alta's values fill in first, and the stored ones below
            // overwrite only what was saved.
            ScegliLivello(livello == Livello.Personalizzata ? Livello.Alta : livello);
            Qualita = livello;

            if (livello == Livello.Personalizzata)
            {
                // Without a saved value each item keeps what Alta just set.
                Nitidezza = Mathf.Clamp(BrowserStorage.GetFloat(ChiaveNitidezza, Nitidezza),
                    NitidezzaMinima, NitidezzaMassima);
                OmbreScelte = (Ombre)Mathf.Clamp(
                    BrowserStorage.GetInt(ChiaveOmbre, (int)OmbreScelte), 0, (int)Ombre.Ultra);
                Angoli = BrowserStorage.GetBool(ChiaveAngoli, Angoli);
                BordiScelti = (Bordi)Mathf.Clamp(
                    BrowserStorage.GetInt(ChiaveBordi, (int)BordiScelti), 0, (int)Bordi.MSAA);
            }

            // Sul telefono si parte da sessanta fotogrammi, sul computer dallo schermo.
            LimiteFps = (Fps)Mathf.Clamp(
                BrowserStorage.GetInt(ChiaveFps, Piattaforma.Telefono ? (int)Fps.Fps60 : (int)Fps.Schermo),
                0, (int)Fps.Fps30);
        }

        static void Salva()
        {
            BrowserStorage.SetInt(ChiaveLivello, (int)Qualita);
            BrowserStorage.SetFloat(ChiaveNitidezza, Nitidezza);
            BrowserStorage.SetInt(ChiaveOmbre, (int)OmbreScelte);
            BrowserStorage.SetBool(ChiaveAngoli, Angoli);
            BrowserStorage.SetInt(ChiaveBordi, (int)BordiScelti);
            BrowserStorage.SetInt(ChiaveFps, (int)LimiteFps);
            BrowserStorage.SetBool(ChiaveAutomatica, Automatica);
        }

        static void ScegliLivello(Livello livello)
        {
            Qualita = livello;

            // Il telefono: risoluzione e ombre scendono col livello, niente ombre negli angoli.
            if (Piattaforma.Telefono)
            {
                Nitidezza = livello switch
                {
                    Livello.Alta => 0.9f,
                    Livello.Media => 0.8f,
                    Livello.Bassa => 0.5f,
                    _ => 1f,
                };
                OmbreScelte = livello switch
                {
                    Livello.Alta => Ombre.Medie,
                    Livello.Media => Ombre.Basse,
                    Livello.Bassa => Ombre.Spente,
                    _ => Ombre.Alte,
                };
                Angoli = false;
                BordiScelti = livello == Livello.Ultra ? Bordi.MSAA : Bordi.No;
            }
            else
            {
                // Su computer: si scende meno che sul telefono.
                Nitidezza = livello == Livello.Bassa ? 0.75f : 1f;
                OmbreScelte = livello switch
                {
                    Livello.Ultra => Ombre.Ultra,
                    Livello.Media => Ombre.Medie,
                    Livello.Bassa => Ombre.Basse,
                    _ => Ombre.Alte,
                };
                Angoli = livello != Livello.Bassa;
                BordiScelti = livello == Livello.Ultra ? Bordi.MSAA : Bordi.No;
            }
        }

        // Il cambio di livello non rende la qualità personalizzata; i cambi
        // delle singole voci sì.
        public static void Prossimo() =>
            Cambia(() => ScegliLivello(Qualita >= Livello.Ultra ? Livello.Bassa : Qualita + 1),
                personalizza: false);

        /// <summary>Cambia solo le ombre, non il resto della qualità.</summary>
        public static void ProssimeOmbre() =>
            Cambia(() => OmbreScelte = OmbreScelte == Ombre.Ultra ? Ombre.Spente : OmbreScelte + 1);

        public static void CambiaAngoli() => Cambia(() => Angoli = !Angoli);

        public static void ProssimiBordi() =>
            Cambia(() => BordiScelti = BordiScelti == Bordi.MSAA ? Bordi.No : BordiScelti + 1);

        public static void ProssimoFps() =>
            Cambia(() => LimiteFps = LimiteFps == Fps.Fps30 ? Fps.Schermo : LimiteFps + 1,
                personalizza: false, sceltaDaTe: false);

        /// <summary>La prova dalla pagina diagnostica: un livello e i bordi
        /// in un colpo, senza il giro dei bottoni.</summary>
        public static void Prova(Livello livello, Bordi bordi)
        {
            Cambia(() => ScegliLivello(livello), personalizza: false);
            // Setting the edges through Cambia makes the quality Personalizzata, so this only
            // happens when they differ from the level's preset.
            if (bordi != BordiScelti) Cambia(() => BordiScelti = bordi);
        }

        /// <summary>
        /// Snaps to steps of 0.05 before clamping: 0.83 becomes 0.85, and 0.3 is raised to 0.5.
        /// </summary>
        public static void ImpostaNitidezza(float valore) =>
            Cambia(() => Nitidezza = Mathf.Clamp(
                Mathf.Round(valore * 20f) / 20f, NitidezzaMinima, NitidezzaMassima));

        /// <param name="sceltaDaTe">Il giocatore ci ha messo le mani: il
        /// gestore che era acceso si spegne.</param>
        static void Cambia(System.Action cambio, bool personalizza = true, bool sceltaDaTe = true)
        {
            // The edits happen even outside a player build; only saving and applying are skipped
            // there.
            if (!Disponibile) return;
            cambio();
            // Run after the change, so a level change can first set Qualita and then be
            // overwritten here when personalizza is true.
            if (personalizza) Qualita = Livello.Personalizzata;
            if (sceltaDaTe) Automatica = false;
            if (!Applicabile) return;
            Salva();
            Applica();
        }

        /// <summary>Il gestore ha visto il telefono non reggere: un livello
        /// in giù.</summary>
        public static void AbbassaDaSolo(float fotogrammaTipico)
        {
            // Only the four preset levels step down automatically; Bassa is the floor, and a
            // custom setup is never touched.
            if (!Automatica || !Applicabile || Qualita == Livello.Bassa ||
                Qualita == Livello.Personalizzata) return;
            var prima = Qualita;
            // ScegliLivello resets every item to the new level's preset.
            ScegliLivello(Qualita - 1);
            Salva();
            Applica();
            Debug.Log($"[PaintHide] Grafica abbassata da sola: {prima} → {Qualita} " +
                      $"(fotogramma tipico {fotogrammaTipico * 1000f:0} ms)");
        }

        public static string Etichetta => Lingua.T("Qualità: {0}", NomeLivello(Qualita));

        public static string EtichettaOmbre => Lingua.T("Ombre: {0}", OmbreScelte switch
        {
            Ombre.Spente => Lingua.T("spente"),
            Ombre.Basse => Lingua.T("basse"),
            Ombre.Medie => Lingua.T("medie"),
            Ombre.Ultra => Lingua.T("Ultra"),
            _ => Lingua.T("alte"),
        });

        public static string EtichettaAngoli => Lingua.T("Ombre negli angoli: {0}",
            Angoli ? Lingua.T("sì") : Lingua.T("no"));

        public static string EtichettaBordi => Lingua.T("Bordi lisci: {0}", BordiScelti switch
        {
            Bordi.FXAA => "FXAA",
            Bordi.SMAA => "SMAA",
            Bordi.MSAA => "MSAA 4x",
            _ => Lingua.T("no"),
        });

        public static string EtichettaFps => Lingua.T("Limite FPS: {0}", LimiteFps switch
        {
            Fps.Fps120 => "120",
            Fps.Fps60 => "60",
            Fps.Fps30 => "30",
            _ => Lingua.T("schermo"),
        });

        public static string TestoNitidezza =>
            Mathf.RoundToInt(Nitidezza * 100f) + "%";

        static string NomeLivello(Livello livello) => livello switch
        {
            Livello.Bassa => Lingua.T("Bassa"),
            Livello.Media => Lingua.T("Media"),
            Livello.Ultra => Lingua.T("Ultra"),
            Livello.Personalizzata => Lingua.T("Personalizzata"),
            _ => Lingua.T("Alta"),
        };

        static void Applica()
        {
            // 0. Le ombre morbide: solo con ombre medie, alte o ultra.
            if (CampoMorbide != null &&
                GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipe)
            {
                CampoMorbide.SetValue(pipe,
                    OmbreScelte == Ombre.Medie || OmbreScelte == Ombre.Alte || OmbreScelte == Ombre.Ultra);
            }

            // 1. La pipeline del render della scena.
            if (
                GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
            {
                asset.renderScale = Nitidezza;

                switch (OmbreScelte)
                {
                    case Ombre.Spente:
                        (asset.shadowDistance, asset.shadowCascadeCount, asset.mainLightShadowmapResolution) = (0f, 1, 1024);
                        break;
                    case Ombre.Basse:
                        (asset.shadowDistance, asset.shadowCascadeCount, asset.mainLightShadowmapResolution) = (20f, 1, 1024);
                        break;
                    case Ombre.Medie:
                        (asset.shadowDistance, asset.shadowCascadeCount, asset.mainLightShadowmapResolution) = (30f, 2, 2048);
                        break;
                    case Ombre.Ultra:
                        (asset.shadowDistance, asset.shadowCascadeCount, asset.mainLightShadowmapResolution) = (120f, 4, 4096);
                        break;
                    default:
                    case Ombre.Alte:
                        (asset.shadowDistance, asset.shadowCascadeCount, asset.mainLightShadowmapResolution) = (50f, 4, 2048);
                        break;
                }
                asset.msaaSampleCount = BordiScelti == Bordi.MSAA ? 4 : 1;
                // Le luci aggiuntive: sul telefono una in Bassa, due in Media,
                // altrimenti quelle della pipeline.
                if (luciIniziali < 0) luciIniziali = asset.maxAdditionalLightsCount;
                asset.maxAdditionalLightsCount = !Piattaforma.Telefono ? luciIniziali :
                    Qualita == Livello.Bassa ? 1 : Qualita == Livello.Media ? 2 : luciIniziali;

                // L'ombra negli angoli accende la feature screen-space.
                var renderers = asset.rendererDataList;
                for (int i = 0; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    if (renderer == null) continue;
                    foreach (var feature in renderer.rendererFeatures)
                    {
                        if (feature == null) continue;
                        // The feature is matched by its type name, so any renderer feature with
                        // that name is switched on or off.
                        if (feature.GetType().Name != "ScreenSpaceAmbientOcclusion") continue;
                        feature.SetActive(Angoli);
                    }
                }
            }

            // 2. Texture e distanza.
            bool straordinario = Qualita == Livello.Ultra;
            bool telefono = Piattaforma.Telefono;
            QualitySettings.anisotropicFiltering = straordinario
                ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Enable;
            // Only Ultra raises the LOD bias, less on the phone than on the computer.
            QualitySettings.lodBias = straordinario ? (telefono ? 1.5f : 2f) : 1f;
            // Telefono: un quarto del budget delle texture.
            int budget = Qualita == Livello.Bassa ? 512 : Qualita == Livello.Media ? 1024
                : straordinario ? 4096 : 2048;
            // On the phone the budget is divided by four: Media gives 1024 / 4 = 256, Ultra gives
            // 4096 / 4 = 1024.
            QualitySettings.streamingMipmapsMemoryBudget = telefono ? budget / 4f : budget;

            // 3. Il limite dei fotogrammi.
            QualitySettings.vSyncCount = LimiteFps == Fps.Schermo && !telefono ? 1 : 0;
            // At least 30, so an unknown or zero refresh rate still yields a usable cap.
            int refreshRate = Mathf.Max(30, Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value));
            Application.targetFrameRate = LimiteFps switch
            {
                Fps.Fps120 => 120,
                Fps.Fps60 => 60,
                Fps.Fps30 => 30,
                _ => telefono ? refreshRate : -1,
            };

            // I bordi della camera: senza camera ci riprova la prossima scena.
            ApplicaCamera();

            Debug.Log($"[PaintHide] Grafica: {Qualita} · nitidezza {TestoNitidezza} · " +
                      $"ombre {OmbreScelte} · angoli {Angoli} · bordi {BordiScelti} · fps {LimiteFps}");
        }

        /// <summary>L'antialias è per camera: FXAA e SMAA passano per il
        /// post-processing, MSAA per la pipeline.</summary>
        static void ApplicaCamera() => ApplicaCamera(Camera.main);

        public static void ApplicaCamera(Camera camera)
        {
            if (!Applicabile || camera == null) return;
            var extra = camera.GetUniversalAdditionalCameraData();
            bool post = BordiScelti == Bordi.FXAA || BordiScelti == Bordi.SMAA;
            extra.antialiasing = BordiScelti == Bordi.FXAA ? AntialiasingMode.FastApproximateAntialiasing
                : BordiScelti == Bordi.SMAA ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
                : AntialiasingMode.None;
            // This quality setting only affects SMAA.
            extra.antialiasingQuality = AntialiasingQuality.High;
            // Post-processing runs only for FXAA and SMAA; MSAA comes from the sample count set on
            // the pipeline.
            extra.renderPostProcessing = post;
        }

        static int luciIniziali = -1;
    }
}
