using System;
using PaintHide.Core;
using PaintHide.Paint;
using UnityEngine;
using UnityEngine.UI;

namespace PaintHide.UI
{
    /// <summary>
    /// La pagina di paint, nella colonna a sinistra mentre si dipinge: la ruota (o lo spettro) e la
    /// barra della luminosità scelgono il colore del pennello; una barra e un campo per riga ne
    /// regolano dimensione, durezza, metallo e lucido. Il contagocce sposta ruota e barre sul colore
    /// preso, e quello dal vivo (Spazio tenuto) ve le porta finché lo si tiene. Passando sopra
    /// ruota e barre se ne vede il valore in anteprima. Mentre si ridimensiona il pennello, la sua
    /// misura compare accanto al puntatore.
    /// </summary>
    public class PaginaPittura : MonoBehaviour
    {
        const float Larghezza = 330f;
        const float Margine = 14f;
        const float Ruota = 220f;
        const float Spazio = 10f;
        const float AltezzaRiga = 34f;
        const float Alto = 84f;          // sotto la barra del profilo
        const float Distacco = 20f;      // fra la pagina e quel che le sta a destra
        const float SecondiMisura = 1f;  // la misura resta così a lungo dopo la rotella

        static readonly Color Acciaio = new Color(0.75f, 0.77f, 0.8f);

        PaintBrushTool pennello;
        BarraPartita partita;
        RectTransform radice;
        Canvas tela;
        RectTransform pagina;
        RuotaColore ruota;
        BarraColore luce;
        Image campione;
        UiButton schedaColore;
        UiButton schedaSpettro;
        BarraColore dimensione, durezza, metallo, lucido;
        CampoNumerico campoDimensione, campoDurezza, campoMetallo, campoLucido;
        RectTransform misura;
        Text misuraTesto;

        // La scelta in HSV: la tinta resta anche quando luminosità o saturazione vanno a zero.
        float tinta, saturazione, luminosita;
        // Quel che ruota e barre mostrano ora: si toccano (e i gradienti si rifanno) solo quando cambia.
        Vector3 mostrato = new Vector3(-1f, 0f, 0f);
        float sinistra = -1f;
        bool touch;

        public static PaginaPittura Create(RectTransform canvasRoot, PaintBrushTool pennello, BarraPartita partita)
        {
            RectTransform radice = UiFactory.CreateRect("Pittura", canvasRoot);
            UiFactory.Stretch(radice);
            PaginaPittura pagina = radice.gameObject.AddComponent<PaginaPittura>();
            pagina.pennello = pennello;
            pagina.partita = partita;
            pagina.radice = radice;
            pagina.tela = canvasRoot.GetComponent<Canvas>();
            pagina.Build(radice);
            if (pennello != null) pennello.ColorPicked += pagina.Scelta;
            radice.gameObject.SetActive(false);
            return pagina;
        }

        void OnDestroy()
        {
            if (pennello != null) pennello.ColorPicked -= Scelta;
        }

        /// <summary>Mostra o nasconde la pagina; la barra della partita le lascia il posto.</summary>
        public void Mostra(bool mostra)
        {
            mostra &= pennello != null;
            if (radice.gameObject.activeSelf == mostra) return;
            if (mostra) Scelta(pennello.BrushColor);
            radice.gameObject.SetActive(mostra);
            if (!mostra) partita.LimiteSinistro = 0f;
            sinistra = -1f;
        }

        void Build(RectTransform radice)
        {
            Image fondo = UiFactory.CreatePanel("Pagina di paint", radice);
            pagina = fondo.rectTransform;
            float y = -Margine;

            schedaColore = Scheda(Lingua.T("Colore"), 0, y, false);
            schedaSpettro = Scheda(Lingua.T("Spettro"), 1, y, true);
            y -= AltezzaRiga + Spazio;

            ruota = RuotaColore.Create("Ruota colori", pagina);
            Metti(ruota.transform, Margine, y, Ruota, Ruota);
            ruota.Changed += (h, s) => { tinta = h; saturazione = s; Applica(); };
            luce = BarraColore.Create("Luminosità", pagina, true);
            Metti(luce.transform, Margine + Ruota + Spazio, y, 30f, Ruota);
            luce.ValueChanged += v => { luminosita = v; Applica(); };
            campione = UiFactory.CreateImage("Campione", pagina, UiSprites.RoundedRect, Color.white, 2f);
            Metti(campione.transform, Margine + Ruota + Spazio * 2f + 30f, y, Larghezza - Margine * 2f - Ruota - Spazio * 2f - 30f, Ruota);
            y -= Ruota + Margine;

            // La dimensione va a scala esponenziale, come il trascinamento col tasto destro.
            dimensione = Riga(Lingua.T("Dimensione"), y, out campoDimensione,
                PaintBrushTool.MinSize * 100f, PaintBrushTool.MaxSize * 100f, 1, 0.01f, true);
            dimensione.ValueChanged += t => pennello.Size = DaBarra(t);
            campoDimensione.ValueChanged += cm => pennello.Size = cm / 100f;
            y -= AltezzaRiga + Spazio;
            durezza = Riga(Lingua.T("Durezza"), y, out campoDurezza, 0f, 100f, 0, 0.5f, false);
            durezza.ValueChanged += t => pennello.Hardness = t;
            campoDurezza.ValueChanged += p => pennello.Hardness = p / 100f;
            y -= AltezzaRiga + Spazio;
            metallo = Riga(Lingua.T("Metallo"), y, out campoMetallo, 0f, 100f, 0, 0.5f, false);
            metallo.ValueChanged += t => pennello.Metallic = t;
            campoMetallo.ValueChanged += p => pennello.Metallic = p / 100f;
            y -= AltezzaRiga + Spazio;
            // Lucido è il contrario della ruvidezza del pennello: 100 è uno specchio.
            lucido = Riga(Lingua.T("Lucido"), y, out campoLucido, 0f, 100f, 0, 0.5f, false);
            lucido.ValueChanged += t => pennello.Roughness = 1f - t;
            campoLucido.ValueChanged += p => pennello.Roughness = 1f - p / 100f;
            y -= AltezzaRiga + Margine;

            UiFactory.Place(pagina, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, -Alto), new Vector2(Larghezza, -y));
            dimensione.SetGradient(t => Color.Lerp(new Color(0.25f, 0.25f, 0.25f), new Color(0.9f, 0.9f, 0.9f), t));

            // La misura del pennello mentre la si cambia: non prende il puntatore.
            Image chip = UiFactory.CreateImage("Misura pennello", radice, UiSprites.RoundedRect, UiTheme.Panel, 2f);
            misura = chip.rectTransform;
            UiFactory.Place(misura, Vector2.zero, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(120f, 36f));
            Image icona = UiFactory.CreateImage("Icona", misura, UiIcons.Get(UiIcon.DimensionePennello), UiTheme.Text);
            UiFactory.Place(icona.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(22f, 22f));
            misuraTesto = UiFactory.CreateText("Valore", misura, "", 16, UiTheme.Text, TextAnchor.MiddleLeft);
            UiFactory.Stretch(misuraTesto.rectTransform);
            misuraTesto.rectTransform.offsetMin = new Vector2(38f, 0f);
            misura.gameObject.SetActive(false);
        }

        UiButton Scheda(string testo, int indice, float y, bool spettro)
        {
            float larghezza = (Larghezza - Margine * 2f - Spazio) * 0.5f;
            UiButton scheda = UiFactory.CreateButton(spettro ? "Spettro" : "Colore", pagina, testo, new Vector2(larghezza, AltezzaRiga), null, 16);
            Metti(scheda.transform, Margine + indice * (larghezza + Spazio), y, larghezza, AltezzaRiga);
            scheda.Active = !spettro;
            scheda.Clicked += () =>
            {
                ruota.Spettro = spettro;
                schedaColore.Active = !spettro;
                schedaSpettro.Active = spettro;
            };
            return scheda;
        }

        BarraColore Riga(string nome, float y, out CampoNumerico campo, float min, float max, int decimali, float perPixel, bool esponenziale)
        {
            Text etichetta = UiFactory.CreateText("Etichetta " + nome, pagina, nome, 16, UiTheme.TextMuted, TextAnchor.MiddleLeft, FontStyle.Bold, false, false);
            Metti(etichetta.transform, Margine, y, 96f, AltezzaRiga);
            BarraColore barra = BarraColore.Create(nome, pagina, false);
            Metti(barra.transform, Margine + 96f, y - 6f, 136f, AltezzaRiga - 12f);
            campo = CampoNumerico.Create("Campo " + nome, pagina, min, max, decimali, perPixel, esponenziale);
            Metti(campo.transform, Larghezza - Margine - 70f, y - 2f, 70f, AltezzaRiga - 4f);
            return barra;
        }

        static void Metti(Transform pezzo, float x, float y, float larghezza, float altezza)
        {
            UiFactory.Place((RectTransform)pezzo, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, y), new Vector2(larghezza, altezza));
        }

        static float SuBarra(float size)
            => Mathf.Log(size / PaintBrushTool.MinSize) / Mathf.Log(PaintBrushTool.MaxSize / PaintBrushTool.MinSize);

        static float DaBarra(float t)
            => PaintBrushTool.MinSize * Mathf.Exp(t * Mathf.Log(PaintBrushTool.MaxSize / PaintBrushTool.MinSize));

        void Scelta(Color colore)
        {
            Color.RGBToHSV(colore, out tinta, out saturazione, out luminosita);
        }

        void Applica()
        {
            pennello.BrushColor = Color.HSVToRGB(tinta, saturazione, luminosita);
        }

        void Update()
        {
            Posiziona();

            // Il colore dal vivo sposta ruota e barre finché Spazio è tenuto; letto sopra
            // l'interfaccia stessa finirebbe per rincorrersi, e resta solo nel campione.
            bool vivo = pennello.LivePicking && pennello.HasLiveColor;
            float h = tinta, s = saturazione, v = luminosita;
            if (vivo && !pennello.LiveOverUi) Color.RGBToHSV(pennello.LiveColor, out h, out s, out v);
            float met = pennello.Metallic, ruvido = pennello.Roughness;
            if (vivo && pennello.HasLiveMaterial)
            {
                met = pennello.LiveMetallic;
                ruvido = pennello.LiveRoughness;
            }

            Color colore = Color.HSVToRGB(h, s, v);
            if (new Vector3(h, s, v) != mostrato)
            {
                mostrato = new Vector3(h, s, v);
                ruota.Set(h, s);
                luce.Value = v;
                luce.SetGradient(t => Color.HSVToRGB(h, s, t));
                durezza.SetGradient(t => Color.Lerp(CampoNumerico.FieldColor, colore, t));
                metallo.SetGradient(t => Color.Lerp(colore, Acciaio, t * 0.7f));
                lucido.SetGradient(t => Color.Lerp(colore * 0.6f, Color.white, t * 0.5f));
            }

            // Anteprima: il campione mostra la tinta sotto il puntatore, i campi il valore.
            if (vivo && pennello.LiveOverUi) colore = pennello.LiveColor;
            else if (ruota.TryGetHover(out float sopraH, out float sopraS)) colore = Color.HSVToRGB(sopraH, sopraS, v);
            else if (luce.TryGetHover(out float sopraV)) colore = Color.HSVToRGB(h, s, sopraV);
            campione.color = colore;

            Riporta(dimensione, campoDimensione, SuBarra(pennello.Size), t => DaBarra(t) * 100f);
            Riporta(durezza, campoDurezza, pennello.Hardness, t => t * 100f);
            Riporta(metallo, campoMetallo, met, t => t * 100f);
            Riporta(lucido, campoLucido, 1f - ruvido, t => t * 100f);

            Misura();
        }

        static void Riporta(BarraColore barra, CampoNumerico campo, float valore, Func<float, float> numero)
        {
            if (!Mathf.Approximately(barra.Value, valore)) barra.Value = valore;
            campo.Value = numero(barra.TryGetHover(out float sopra) ? sopra : valore);
        }

        /// <summary>La misura accanto a dove è partito il trascinamento, o al puntatore dopo la rotella.</summary>
        void Misura()
        {
            bool rotella = Time.time - pennello.ScrollResizeTime < SecondiMisura;
            bool mostra = pennello.IsResizing || rotella;
            if (misura.gameObject.activeSelf != mostra) misura.gameObject.SetActive(mostra);
            if (!mostra) return;
            Vector2 punto = pennello.IsResizing ? pennello.ResizeAnchor : GameInput.PointerPosition;
            misura.anchoredPosition = punto / tela.scaleFactor + new Vector2(0f, 24f);
            misuraTesto.text = Lingua.T("{0} cm", (pennello.Size * 100f).ToString("F1", Lingua.Cultura));
        }

        /// <summary>Oltre la tacca sul telefono, un po' più piccola; la barra della partita sta alla sua destra.</summary>
        void Posiziona()
        {
            float margine = AreaSicura.MargineSinistro(radice, 16f);
            if (margine == sinistra && touch == GameInput.TouchMode) return;
            sinistra = margine;
            touch = GameInput.TouchMode;
            float scala = touch ? 0.8f : 1f;
            pagina.anchoredPosition = new Vector2(margine, -Alto);
            pagina.localScale = Vector3.one * scala;
            partita.LimiteSinistro = margine + Larghezza * scala + Distacco;
        }
    }
}
