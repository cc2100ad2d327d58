/*
 * Checks the card and UI tables and the text rules of Locale directly: Load writes cards.tsv, and
 * ui.tsv unless it is null, into a new temporary folder, loads that folder under Game.Capture to
 * collect the log, and the facts assert on that log and on what the lookups return.
 */
using System.IO;
using BepInEx.Logging;
using Xunit;

namespace VelsaLix.Tests
{
    /// <summary>The table and text rules that the jobs rest on.</summary>
    public class LocaleTests
    {
        private static Locale Load(string cards, string ui, out string log)
        {
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(directory, "cards.tsv"), cards);
            if (ui != null)
                File.WriteAllText(Path.Combine(directory, "ui.tsv"), ui);
            var locale = new Locale();
            log = Game.Capture(() => locale.Load(directory, new ManualLogSource("test")));
            return locale;
        }

        [Fact]
        public void Tables_SkipCommentsWarnOfBadRowsAndMissingFilesAndDecodeEscapes()
        {
            string log;
            // Row 4 has two columns and is skipped with a warning; the second A row replaces the
            // first, so three cards load and Old text stays English.
            Locale locale = Load("# id\ttitle\n\nA\tOld\tСтарый\tOld text\tСтарый текст\nbad\trow\n" +
                "A\tOne\tОдин\tLine\\none\tСтрока\\nодна \\\\ \\tконец\nB\tTwo\tДва\tShared\tОбщий Б\nC\tThree\tТри\tShared\tОбщий В\n", null, out log);
            Assert.Contains("[Warning: test] cards.tsv:4: expected 5 TSV columns.", log);
            Assert.Contains("ui.tsv: ", log);
            Assert.Contains("Loaded 3 cards and 0 UI/stat entries", log);
            Assert.Equal("Один", locale.FindCardById("A(Clone)").RussianTitle);
            Assert.Equal("Old text", locale.GetText("Old text", true, null, false));
            // The lookup key's \r\n matches the table's escaped \n, and the escapes \n, \\ and \t
            // decode to a newline, a backslash and a tab.
            Assert.Equal("Строка\nодна \\ \tконец", locale.GetText("Line\r\none", true, null, false));
            // Shared belongs to both B and C, so without a card it stays English; with card C,
            // found through a source card whose name carries two (Clone) suffixes, it gives C's
            // text.
            Assert.Equal("Shared", locale.GetText("Shared", true, null, false));
            CardTranslation three = locale.FindCard(Program.Card("Copy", "Three", Program.Card("C(Clone)(Clone)", "Three", null)));
            Assert.Equal("Общий В", locale.GetText("Shared", true, three, false));
        }

        [Fact]
        public void GetText_AppliesCaseOrderAmountsAndPatterns()
        {
            string log;
            Locale locale = Load("A\tOne\tОдин\tShot\tВыстрел\n", "Play\tИграть\nOne\tЕдиница\nDamage\tУрон\nCards Per Line:\tКарт в строке:\n" +
                "POINT TO TEAM\tОчко команде\nBlue\tСиних\n", out log);
            Assert.Equal("ИГРАТЬ", locale.GetText("PLAY", false, null, false));
            Assert.Equal("Играть", locale.GetText("Play", false, null, false));
            Assert.Equal("Один", locale.GetText("One", true, null, false));
            // One is both a card title and a UI entry: true picks the card row, false the UI row.
            Assert.Equal("Единица", locale.GetText("One", false, null, false));
            Assert.Equal("+1,5 здоровья/с", locale.GetText("+1.5 hp/s", true, null, false));
            Assert.Equal("+3s", locale.GetText("+3s", false, null, false));
            Assert.Equal("25% УРОН", locale.GetText("25% DAMAGE", false, null, false));
            Assert.Equal("Карт в строке: 5", locale.GetText("Cards Per Line: 5", false, null, false));
            Assert.Equal("Клавиша панели карт: Tab", locale.GetText("Toggle card bar keybind: Tab", false, null, false));
            Assert.Equal("ОЧКО КОМАНДЕ<color=#0000FF>Синих</color>", locale.GetText("POINT TO TEAM<color=#0000FF>Blue</color>", false, null, false));
        }
    }
}
