using System;
using System.Collections.Generic;
using PaintHide.Net;
using UnityEngine;

namespace PaintHide.Bot
{
    /// <summary>
    /// Bot che chiacchierano in chat: ciao all'arrivo, "fatto!" quando riescono
    /// un parkour, "noo" quando cadono, "ciao" a chi scrive. Sono sparsi e brevi.
    ///
    /// Parlano nella loro <i>lingua dichiarata</i>, con frasi per lingua e
    /// <b>niente traduzione</b>.
    /// </summary>
    public sealed class BotChiacchiere
    {
        public enum Occasione { Arrivo, Parkour, Caduto, Esce, Saluto }

        /// <summary>Quanto di rado: ogni tanto, non ogni volta.</summary>
        private static readonly Dictionary<Occasione, double> Probabilita = new Dictionary<Occasione, double>
        {
            { Occasione.Arrivo, 0.08 },
            { Occasione.Parkour, 0.25 },
            { Occasione.Caduto, 0.08 },
            { Occasione.Esce, 0.05 },
            { Occasione.Saluto, 0.35 },      // risponde a un saluto solo a volte
        };

        #region Frasi

        // Brevi, informali, come ragazzini che scrivono in fretta.
        private static readonly Dictionary<string, Dictionary<Occasione, string[]>> Frasi = new Dictionary<string, Dictionary<Occasione, string[]>>
        {
            ["it"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "ciao", "ciao a tutti", "eccomi", "rieccomi", "salve", "ciaoo" } },
                { Occasione.Parkour, new[] { "fatto!", "ez", "finalmente", "gg", "preso", "facile" } },
                { Occasione.Caduto, new[] { "noo", "uff", "ma dai", "quasi", "nooo" } },
                { Occasione.Esce, new[] { "vado a giocare", "ciao", "vado", "bella" } },
                { Occasione.Saluto, new[] { "ciao", "ciaoo", "ehi", "ciao!", "hey" } },
            },
            ["en"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "hi", "hello", "hey guys", "yo", "hii" } },
                { Occasione.Parkour, new[] { "done!", "ez", "finally", "gg", "lets go" } },
                { Occasione.Caduto, new[] { "noo", "ugh", "almost", "bruh", "nooo" } },
                { Occasione.Esce, new[] { "gtg", "bye", "cya", "going to play" } },
                { Occasione.Saluto, new[] { "hi", "hey", "hello", "yo", "hii" } },
            },
            ["es"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "hola", "holaa", "buenas", "hola a todos" } },
                { Occasione.Parkour, new[] { "listo!", "ez", "por fin", "gg", "facil" } },
                { Occasione.Caduto, new[] { "noo", "casi", "nooo", "uff" } },
                { Occasione.Esce, new[] { "me voy", "chao", "adios" } },
                { Occasione.Saluto, new[] { "hola", "holaa", "buenas", "hey" } },
            },
            ["pt"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "oi", "ola", "eae", "oii" } },
                { Occasione.Parkour, new[] { "consegui!", "ez", "finalmente", "gg", "facil" } },
                { Occasione.Caduto, new[] { "nao", "quase", "aff", "noo" } },
                { Occasione.Esce, new[] { "vou jogar", "tchau", "flw" } },
                { Occasione.Saluto, new[] { "oi", "ola", "eae", "oii" } },
            },
            ["fr"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "salut", "coucou", "slt", "bonjour" } },
                { Occasione.Parkour, new[] { "fini!", "ez", "enfin", "gg", "trop facile" } },
                { Occasione.Caduto, new[] { "non", "presque", "nooon", "mince" } },
                { Occasione.Esce, new[] { "je vais jouer", "salut", "a+" } },
                { Occasione.Saluto, new[] { "salut", "coucou", "slt", "yo" } },
            },
            ["de"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "hallo", "hi", "moin", "servus" } },
                { Occasione.Parkour, new[] { "geschafft!", "ez", "endlich", "gg" } },
                { Occasione.Caduto, new[] { "nein", "fast", "neee", "mist" } },
                { Occasione.Esce, new[] { "bin weg", "tschuss", "ciao" } },
                { Occasione.Saluto, new[] { "hallo", "hi", "moin", "hey" } },
            },
            ["pl"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "siema", "czesc", "hej" } },
                { Occasione.Parkour, new[] { "jest!", "ez", "gg" } },
                { Occasione.Caduto, new[] { "nie", "prawie", "eh" } },
                { Occasione.Esce, new[] { "nara", "pa" } },
                { Occasione.Saluto, new[] { "siema", "czesc", "hej" } },
            },
            ["nl"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "hoi", "hallo", "hey" } },
                { Occasione.Parkour, new[] { "gelukt!", "ez", "gg" } },
                { Occasione.Caduto, new[] { "nee", "bijna", "jammer" } },
                { Occasione.Esce, new[] { "doei", "ik ga" } },
                { Occasione.Saluto, new[] { "hoi", "hallo", "hey" } },
            },
            ["tr"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "selam", "slm", "merhaba" } },
                { Occasione.Parkour, new[] { "yaptim!", "ez", "gg" } },
                { Occasione.Caduto, new[] { "yok", "az kalsin", "of" } },
                { Occasione.Esce, new[] { "gorusuruz", "bb" } },
                { Occasione.Saluto, new[] { "selam", "slm", "as" } },
            },
            ["id"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "halo", "hai", "p" } },
                { Occasione.Parkour, new[] { "berhasil!", "ez", "gg" } },
                { Occasione.Caduto, new[] { "yah", "dikit lagi", "aduh" } },
                { Occasione.Esce, new[] { "duluan ya", "bye" } },
                { Occasione.Saluto, new[] { "halo", "hai", "hi" } },
            },
            ["fil"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "hello", "hi po", "musta" } },
                { Occasione.Parkour, new[] { "nagawa ko!", "ez", "gg" } },
                { Occasione.Caduto, new[] { "ay", "sayang", "hala" } },
                { Occasione.Esce, new[] { "alis na ko", "bye" } },
                { Occasione.Saluto, new[] { "hello", "hi", "musta" } },
            },
            ["vi"] = new Dictionary<Occasione, string[]>
            {
                { Occasione.Arrivo, new[] { "chao", "hello", "hi" } },
                { Occasione.Parkour, new[] { "xong!", "ez", "gg" } },
                { Occasione.Caduto, new[] { "tiec", "suyt", "huhu" } },
                { Occasione.Esce, new[] { "bye", "di choi day" } },
                { Occasione.Saluto, new[] { "chao", "hi", "hello" } },
            },
        };

        /// <summary>
        /// Matching ignores case; an entry has to match the whole cleaned message, so "ciao a
        /// tutti" counts but "ciao come va" does not.
        /// </summary>
        private static readonly HashSet<string> Saluti = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ciao","ciaoo","ciao a tutti","ciao ragazzi","salve","buongiorno","buonasera",
            "hi","hii","hello","hey","hey guys","hi guys","hello guys","yo",
            "hola","holaa","buenas","oi","oii","ola","eae",
            "salut","coucou","slt","bonjour",
            "hallo","moin","servus",
            "siema","czesc","hej","hoi","selam","slm","merhaba",
            "halo","hai","musta","chao","xin chao",
        };

        #endregion

        private readonly System.Random caso;
        private double prossimoMessaggio;

        /// <summary>
        /// Il messaggio che i bot non scrivono piu' tutti insieme: ne manda uno,
        /// poi tutti tacciono per circa questo tempo.
        /// </summary>
        private const double Pausa = 45;

        /// <summary>Quanto resta muto un bot che ha appena risposto a chi l'ha salutato.</summary>
        private const double PausaRispostePersona = 300;

        /// <summary>Quando l'ha fatto l'ultima volta, per non farlo due volte a uno che saluta in fila.</summary>
        private readonly Dictionary<PlayerNetwork, double> risposteA = new Dictionary<PlayerNetwork, double>();

        private readonly List<(PlayerNetwork bot, string testo, double quando)> inArrivo = new List<(PlayerNetwork, string, double)>();
        /// <summary>
        /// Counts messages actually sent, not those dropped because the bot left.
        /// </summary>
        public int Scritti { get; private set; }
        private readonly Func<IEnumerable<(PlayerNetwork bot, string lingua)>> presenti;

        /// <summary>
        /// caso is used for every roll and pick; presenti supplies the bots that can answer a
        /// greeting, paired with their language.
        /// </summary>
        public BotChiacchiere(System.Random caso, Func<IEnumerable<(PlayerNetwork bot, string lingua)>> presenti)
        {
            this.caso = caso;
            this.presenti = presenti;
            // Subscribes to a static event: Spegni must be called, otherwise the event keeps this
            // instance alive and it keeps answering.
            PlayerNetwork.ServerChatRicevuta += OnChat;
        }

        public void Spegni()
        {
            PlayerNetwork.ServerChatRicevuta -= OnChat;
        }

        /// <summary>
        /// Accende l'evento se questo bot ha qualcosa da dire e la sorte lo
        /// concede. Da chiamare ai momenti buoni: appena entrato, dopo un
        /// parkour riuscito, dopo un capitombolo, quando e' quasi ora di uscire.
        /// </summary>
        public void Forse(PlayerNetwork bot, string lingua, Occasione occasione)
        {
            if (bot == null) return;
            // Silenzio a catena: un messaggio, poi nemmeno gli altri a tratti.
            if (Time.realtimeSinceStartupAsDouble < prossimoMessaggio) return;
            // Only one message is ever queued at a time; a second bot waits until the first has
            // been sent by Aggiorna, even when the pause has already run out.
            if (inArrivo.Count > 0)
                return;   // gia' uno in partenza per qualcun altro: si aspetta

            // One roll per call against the table above: for a finished parkour about one call in
            // four gets through.
            if (caso.NextDouble() >= Probabilita[occasione])
                return;

            string frase = Frase(lingua, occasione);
            if (frase == null)
                return;

            // The phrase goes out 1 to 4 seconds later, so it does not appear the instant the
            // event happens.
            Programma(bot, frase, 1 + caso.NextDouble() * 3);
        }

        private void Programma(PlayerNetwork bot, string testo, double fra)
        {
            double adesso = Time.realtimeSinceStartupAsDouble;
            // The shared silence is Pausa scaled by a factor between 0.8 and 1.4: 36 to 63
            // seconds, for every bot, not just the one speaking.
            prossimoMessaggio = adesso + Pausa * (0.8 + caso.NextDouble() * 0.6);
            inArrivo.Add((bot, testo, adesso + fra));
        }

        private string Frase(string lingua, Occasione occasione)
        {
            // An unknown or null language falls back to the English phrases rather than staying
            // silent.
            if (!Frasi.TryGetValue(lingua ?? "", out var set))
                set = Frasi["en"];

            // Returns null when the language set lacks this occasion or its list is empty; callers
            // treat null as "say nothing".
            if (!set.TryGetValue(occasione, out var lista) || lista.Length == 0)
                return null;

            return lista[caso.Next(lista.Length)];
        }

        /// <summary>
        /// Risponde a chi scrive "ciao" o simili, se ce n'e' uno presente e la
        /// sorte lo concede. Nella lingua del bot che risponde.
        /// </summary>
        private void OnChat(PlayerNetwork chi, string testo)
        {
            // Only human messages are answered; bot lines never trigger other bots.
            if (chi == null || chi.IsBot || presenti == null)
                return;

            // Trailing '!', '.', '?' and spaces are stripped and the text lowercased before
            // lookup, so "Ciao!!" and "ciao ." both match "ciao"; a null text would throw here.
            string pulito = testo.Trim().TrimEnd('!', '.', '?', ' ').ToLowerInvariant();
            if (!Saluti.Contains(pulito))
                return;

            double adesso = Time.realtimeSinceStartupAsDouble;

            // A uno che saluta in fila si risponde una volta: ripeterlo ad ogni
            // secondo darebbe messaggi identici di fila davanti a tutti.
            if (risposteA.TryGetValue(chi, out double ultima) && adesso - ultima < PausaRispostePersona)
                return;

            // Ci sono gia' dei bot a parlare: due risposte in contemporanea
            // e le pause si sommano per tutti.
            if (adesso < prossimoMessaggio - Pausa + 18 || inArrivo.Count > 0)
                return;

            if (caso.NextDouble() >= Probabilita[Occasione.Saluto])
                return;

            // The list of present bots is read fresh on every greeting, so it follows arrivals and
            // departures.
            var lista = new List<(PlayerNetwork bot, string lingua)>(presenti());
            if (lista.Count == 0)
                return;

            // The replying bot is drawn at random among those present and answers in its own
            // language, not the greeter's.
            var (bot, lingua) = lista[caso.Next(lista.Count)];
            string frase = Frase(lingua, Occasione.Saluto);
            if (frase == null)
                return;

            // The greeter's time is recorded only when a reply is actually queued, so an unlucky
            // roll or a missing phrase leaves him free to be answered on his next greeting.
            risposteA[chi] = adesso;    // chi scrive: a lui non si risponde di nuovo
            // A reply waits 2 to 6 seconds, a little longer than the other occasions.
            Programma(bot, frase, 2 + caso.NextDouble() * 4);
        }

        /// <summary>
        /// Manda i messaggi che sono arrivati a scadenza. Da chiamare ogni
        /// secondo o due: non serve piu' spesso.
        /// </summary>
        public void Aggiorna()
        {
            double adesso = Time.realtimeSinceStartupAsDouble;

            // The loop runs backwards so RemoveAt does not shift entries still to be visited.
            for (int i = inArrivo.Count - 1; i >= 0; i--)
            {
                var (bot, testo, quando) = inArrivo[i];
                if (adesso < quando) continue;

                inArrivo.RemoveAt(i);
                // Unity's overloaded equality makes a destroyed bot compare equal to null; its
                // message is dropped but still removed from the queue.
                if (bot == null) continue;    // se n'e' andato nel frattempo

                bot.ServerChatBot(testo);
                Scritti++;
            }

            // Entries are purged only once more than 64 have built up, and only for players whose
            // object has been destroyed; live players keep their entry.
            if (risposteA.Count > 64)
                foreach (var chi in new List<PlayerNetwork>(risposteA.Keys))
                    if (chi == null) risposteA.Remove(chi);
        }
    }
}
