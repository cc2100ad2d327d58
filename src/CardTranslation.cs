/*
 * Loads two tab-separated tables into lookup maps and translates English game text into Russian.
 * Load must run first: it reads per-card rows keyed by id, builds a shared card-text map from
 * them, then reads general UI entries. GetText first tries the given card's own title and
 * description, then the card-text and UI maps, whose order depends on card context. It then tries
 * pattern rules for amounts, percentages, labelled numbers, a keybind line and team-point lines,
 * and otherwise returns the input unchanged. GetMapName and the FindCard methods serve callers
 * that already know what kind of text or card they hold.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace VelsaLix
{
    /// <summary>
    /// Holds one row of cards.tsv; the first cell is the card id, which Load uses as the dictionary
    /// key rather than storing it here.
    /// </summary>
    internal sealed class CardTranslation
    {
        internal readonly string Title;
        internal readonly string RussianTitle;
        internal readonly string Description;
        internal readonly string RussianDescription;

        /// <summary>
        /// Needs at least five cells; ReadTable only passes arrays with exactly the requested
        /// column count, and Load asks for five. Escapes are already decoded by ReadTable.
        /// </summary>
        internal CardTranslation(string[] cells)
        {
            Title = cells[1];
            RussianTitle = cells[2];
            Description = cells[3];
            RussianDescription = cells[4];
        }
    }

    internal sealed class Locale
    {
        /// <summary>
        /// General UI strings keyed by normalized English text, compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, string> ui = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// English card titles and descriptions mapped to Russian across all cards, filled by
        /// AddCardText.
        /// </summary>
        private readonly Dictionary<string, string> cardText = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Card rows keyed by exact id, case-sensitive unlike the text maps.
        /// </summary>
        private readonly Dictionary<string, CardTranslation> cards = new Dictionary<string, CardTranslation>(System.StringComparer.Ordinal);
        /// <summary>
        /// English texts that two cards translate differently; once listed here, a text never
        /// returns to cardText.
        /// </summary>
        private readonly HashSet<string> ambiguousCardText = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Regex Escape = new Regex(@"\\([\\nrt])", RegexOptions.Compiled);
        private static readonly Regex CarriageReturn = new Regex(@"\r\n?", RegexOptions.Compiled);
        private static readonly Regex Latin = new Regex("[a-z]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the number, percent sign and following whitespace, and group 2 is the words
        /// after it; for "25% Damage" the lookup key is "Damage".
        /// </summary>
        private static readonly Regex Percentage = new Regex(@"^(\d+(?:[,.]\d+)?%\s+)([\p{L} ]+)$", RegexOptions.Compiled);
        private static readonly Regex NumberLabel = new Regex("^(Cards Per Line:|Maps Per Line:|Estimated cards that will be visible with these settings:)\\s*([-\\d.,]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex CardBarKey = new Regex(@"^Toggle card bar keybind: (\w+)$", RegexOptions.Compiled);
        private static readonly Regex TeamPoint = new Regex("^(POINT TO TEAM|TEAM WINS)(\\s*<color=#[a-fA-F0-9]{6,8}>)([^<]+)(</color>)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts text made only of digits, signs, separators and the listed units, with a unit
        /// right after the leading numeric run, such as "+1.5s" or "90 deg".
        /// </summary>
        private static readonly Regex Amount = new Regex(@"^[\s+\d.,/%&xX-]+(?:HP Per Second|hp/s|dmg/s|seconds?|min|total|deg|all|s|m)(?:[\s+\d.,/%&xX-]|HP Per Second|hp/s|dmg/s|seconds?|min|total|deg|all|s|m)*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Longer units are listed before "s" and "m", and a dot counts only between two digits, so
        /// it becomes a decimal comma.
        /// </summary>
        private static readonly Regex AmountUnit = new Regex(@"HP Per Second|hp/s|dmg/s|seconds?|min|total|deg|all|[sm]|(?<=\d)\.(?=\d)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Dictionary<string, string> Units = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "HP Per Second", "здоровья/с" }, { "hp/s", "здоровья/с" }, { "dmg/s", "урона/с" }, { "second", " с" },
            { "seconds", " с" }, { "min", " мин." }, { "total", "от исходного" }, { "deg", "°" },
            { "all", "ко всему" }, { "s", " с" }, { "m", " м" }, { ".", "," }
        };

        internal string GetText(string source, bool cardContext, CardTranslation card, bool title)
        {
            // Null, empty or whitespace text comes back as is.
            if (string.IsNullOrWhiteSpace(source))
                return source;

            // Lookups use the trimmed, newline-normalized key, while MatchCase still inspects the
            // original source.
            string key = Normalize(source);
            if (card != null)
            {
                // A title match is only tried when the caller marks the label as a title; the
                // description is compared for any label and is returned without case adjustment.
                if (title && SameText(key, card.Title))
                    return MatchCase(source, card.RussianTitle);
                if (SameText(key, card.Description) && card.RussianDescription.Length != 0)
                    return card.RussianDescription;
            }

            string translated;
            // In card context the card-text map wins over UI entries for the same English string;
            // outside it UI entries win, and card text is still consulted after them.
            if (cardContext && cardText.TryGetValue(key, out translated))
                return MatchCase(source, translated);
            if (ui.TryGetValue(key, out translated))
                return MatchCase(source, translated);
            if (cardText.TryGetValue(key, out translated))
                return MatchCase(source, translated);
            // Worked example: "+1.5s" becomes "+1,5 с"; "3 s" first yields a doubled space that
            // the next Replace collapses; "90 deg" gives "90 °", and the last Replace makes it
            // "90°".
            if (cardContext && Amount.IsMatch(key))
                return AmountUnit.Replace(key, unit => Units[unit.Value]).Replace("  ", " ").Replace(" °", "°");

            if (key.Length < 3)
                return source;

            Match match;
            // Only keys starting with a digit try the percentage rule; the number part is kept
            // verbatim and only the words are translated and case-matched.
            if (char.IsDigit(key[0]))
            {
                match = Percentage.Match(key);
                if (match.Success && ui.TryGetValue(match.Groups[2].Value.Trim(), out translated))
                    return match.Groups[1].Value + MatchCase(match.Groups[2].Value, translated);
            }

            // The UI key includes the trailing colon, e.g. "Cards Per Line:"; the matched number
            // is appended unchanged after a space.
            match = NumberLabel.Match(key);
            if (match.Success && ui.TryGetValue(match.Groups[1].Value, out translated))
                return translated + " " + match.Groups[2].Value;

            match = CardBarKey.Match(key);
            if (match.Success)
                return "Клавиша панели карт: " + match.Groups[1].Value;

            // For "POINT TO TEAM <color=#ff0000>RED</color>" the prefix and the team name are
            // looked up separately; an untranslated name is kept, and the color tags are copied
            // back around it.
            match = TeamPoint.Match(key);
            if (match.Success && ui.TryGetValue(match.Groups[1].Value, out translated))
            {
                string mode = match.Groups[3].Value.Trim();
                string modeTranslation;
                if (!ui.TryGetValue(mode, out modeTranslation))
                    modeTranslation = mode;
                return MatchCase(match.Groups[1].Value, translated) + match.Groups[2].Value +
                    MatchCase(mode, modeTranslation) + match.Groups[4].Value;
            }
            return source;
        }

        /// <summary>
        /// Only the first line is taken as the map id and looked up under a "LevelName:" prefix in
        /// the UI table; later lines, newline included, are appended unchanged. Unknown ids return
        /// source.
        /// </summary>
        internal string GetMapName(string source)
        {
            int lineBreak = source.IndexOf('\n');
            string id = (lineBreak < 0 ? source : source.Substring(0, lineBreak)).Trim();
            string translated;
            if (!ui.TryGetValue("LevelName:" + id, out translated))
                return source;
            return lineBreak < 0 ? translated : translated + source.Substring(lineBreak);
        }

        /// <summary>
        /// Cards must be loaded before the card-text map is derived from them; ui.tsv is read
        /// afterwards. A missing or unreadable file only logs a warning and leaves that table
        /// empty.
        /// </summary>
        internal void Load(string directory, ManualLogSource log)
        {
            ReadTable(Path.Combine(directory, "cards.tsv"), 5, log, cells =>
            {
                // Rows need an id, an English title and a Russian title; description cells may be
                // empty. A repeated id replaces the earlier row.
                if (cells[0].Length == 0 || cells[1].Length == 0 || cells[2].Length == 0)
                    return;
                cards[cells[0]] = new CardTranslation(cells);
            });
            foreach (var card in cards.Values)
            {
                AddCardText(card.Title, card.RussianTitle);
                AddCardText(card.Description, card.RussianDescription);
            }

            ReadTable(Path.Combine(directory, "ui.tsv"), 2, log, cells =>
            {
                // Keys are normalized as GetText normalizes its input; a later row with the same
                // key replaces the earlier one.
                if (cells[0].Length != 0 && cells[1].Length != 0)
                    ui[Normalize(cells[0])] = cells[1];
            });
            log.LogInfo("Loaded " + cards.Count + " cards and " + ui.Count + " UI/stat entries from local TSV files.");
        }

        /// <summary>
        /// A null or destroyed card gives null by Unity's object truth test. Falls back to the
        /// source card's object name when the instance's own name is not a known id.
        /// </summary>
        internal CardTranslation FindCard(CardInfo card)
        {
            if (!card) return null;
            var translation = FindCardById(card.gameObject.name);
            if (translation == null && card.sourceCard)
                translation = FindCardById(card.sourceCard.gameObject.name);
            return translation;
        }

        internal CardTranslation FindCardById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Strips any number of trailing "(Clone)" suffixes and spaces before them: "Foo
            // (Clone)(Clone)" gives "Foo".
            while (id.EndsWith("(Clone)", System.StringComparison.Ordinal))
                id = id.Substring(0, id.Length - "(Clone)".Length).TrimEnd();
            CardTranslation translation;
            return cards.TryGetValue(id, out translation) ? translation : null;
        }

        /// <summary>
        /// Empty texts are skipped. When two cards map one English text to different Russian texts,
        /// the entry is dropped and marked ambiguous, so only a card-specific match in GetText can
        /// translate it; identical duplicates stay.
        /// </summary>
        private void AddCardText(string source, string translated)
        {
            if (source.Length == 0 || translated.Length == 0)
                return;
            string key = Normalize(source);
            if (ambiguousCardText.Contains(key))
                return;
            string current;
            if (cardText.TryGetValue(key, out current) && current != translated)
            {
                cardText.Remove(key);
                ambiguousCardText.Add(key);
                return;
            }
            cardText[key] = translated;
        }

        /// <summary>
        /// The stored card field is normalized at compare time, since card rows keep their raw
        /// cells.
        /// </summary>
        private static bool SameText(string key, string value) =>
            System.String.Equals(key, Normalize(value), System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uppercases the translation only when the source has at most 90 characters, no '&lt;' (so
        /// no rich-text tags), is already all uppercase and contains a Latin letter: "BLOCK" gets
        /// an uppercased translation, "Block" or "123" leave it unchanged.
        /// </summary>
        private static string MatchCase(string source, string translation) =>
            source.Length <= 90 && source.IndexOf('<') < 0 &&
            System.String.Equals(source, source.ToUpperInvariant(), System.StringComparison.Ordinal) &&
            Latin.IsMatch(source) ? translation.ToUpperInvariant() : translation;

        /// <summary>
        /// Turns "\r\n" and a lone "\r" into "\n", then trims both ends.
        /// </summary>
        private static string Normalize(string source) => CarriageReturn.Replace(source, "\n").Trim();

        /// <summary>
        /// Calls read once per data row in file order. Blank lines and lines starting with '#' are
        /// skipped, but lineNumber still counts them, so warnings name the physical line. Rows with
        /// a different number of tab-separated cells are logged and skipped.
        /// </summary>
        private static void ReadTable(string path, int columnCount, ManualLogSource log, System.Action<string[]> read)
        {
            try
            {
                int lineNumber = 0;
                foreach (string line in File.ReadLines(path, Encoding.UTF8))
                {
                    ++lineNumber;
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", System.StringComparison.Ordinal))
                        continue;
                    string[] cells = line.Split('\t');
                    if (cells.Length != columnCount)
                    {
                        log.LogWarning(Path.GetFileName(path) + ":" + lineNumber + ": expected " + columnCount + " TSV columns.");
                        continue;
                    }
                    for (int i = 0; i < cells.Length; ++i)
                        cells[i] = Escape.Replace(cells[i], match =>
                        {
                            switch (match.Value[1])
                            {
                                case 'n': return "\n";
                                case 'r': return "\r";
                                case 't': return "\t";
                                default: return "\\";
                            }
                        });
                    read(cells);
                }
            }
            catch (IOException error)
            {
                // A missing file raises an IOException and ends here; rows already passed to read
                // stay loaded.
                log.LogWarning(path + ": " + error.Message);
            }
            catch (System.UnauthorizedAccessException error)
            {
                log.LogWarning(path + ": " + error.Message);
            }
        }
    }
}
