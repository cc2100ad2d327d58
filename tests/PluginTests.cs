/*
 * Runs each job through the plug-in as Game adds it and checks both the shared log and the patches
 * that Harmony records. Patched lists every method the plug-in must patch, and PatchedByPlugin
 * counts one as patched only if the plug-in's Harmony id is among its patch owners. The failure
 * fact patches the plug-in's Attach to throw for CardBar and re-adds the plug-in; in finally it
 * removes that patch and re-adds the plug-in again, so later facts see every patch back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VelsaLix.Tests
{
    /// <summary>Each job through the plug-in as the example adds it.</summary>
    public class PluginTests
    {
        private const string Id = "lanlara.rounds.ru";

        public PluginTests()
        {
            // xUnit builds a new instance for each fact, so this check runs before every one.
            Assert.NotNull(Game.Log);
        }

        private static IEnumerable<MethodBase> Patched() => new MethodBase[]
        {
            AccessTools.Method(typeof(TMP_Text), "StringToCharArray"), AccessTools.Method(typeof(TMP_Text), "SetTextArrayToCharArray"),
            AccessTools.Method(typeof(Text), "OnPopulateMesh"), AccessTools.PropertyGetter(typeof(Text), "preferredWidth"),
            AccessTools.PropertyGetter(typeof(Text), "preferredHeight"), AccessTools.Method(typeof(CardBar), "AddCard"),
            AccessTools.PropertySetter(typeof(TMP_Text), "text"), AccessTools.Method(typeof(ToggleCardsMenuHandler), "SetupCardVisuals"),
            AccessTools.Method(typeof(ToggleCardsMenuHandler), "ActiveOnSearch")
        };

        private static bool PatchedByPlugin(MethodBase method)
        {
            // Harmony gives null for a method that was never patched, hence the null check.
            Patches patches = Harmony.GetPatchInfo(method);
            return patches != null && patches.Owners.Contains(Id);
        }

        [Fact]
        public void Start_LoadsShippedTablesAndAppliesEveryPatch()
        {
            Assert.Contains("[Info: VelsaLix] Loaded 5 cards and 17 UI/stat entries", Game.Log);
            Assert.DoesNotContain("Warning", Game.Log);
            Assert.All(Patched(), method => Assert.True(PatchedByPlugin(method), method.Name));
        }

        /// <summary>
        /// As a Harmony prefix, its methodName parameter is bound by name to Attach's argument of
        /// that name; throwing for AddCard fails only the CardBar patch.
        /// </summary>
        private static void FailOnCardBar(string methodName)
        {
            if (methodName == "AddCard")
                throw new InvalidOperationException("CardBar can't be patched");
        }

        [Fact]
        public void Start_RemovesEveryPatchWhenOneFails()
        {
            var failing = new Harmony("tests.fail");
            failing.Patch(AccessTools.Method(typeof(Plugin), "Attach"), prefix: new HarmonyMethod(typeof(PluginTests), nameof(FailOnCardBar)));
            try
            {
                Game.AddPlugin();
                Assert.Contains("[Error: VelsaLix] System.InvalidOperationException: CardBar can't be patched", Game.Log);
                // One failed patch is expected to leave none of the others behind, not just to
                // skip CardBar.
                Assert.All(Patched(), method => Assert.False(PatchedByPlugin(method), method.Name));
            }
            finally
            {
                // The failing prefix must be removed before the plug-in is added again, or Attach
                // would throw once more.
                failing.UnpatchSelf();
                Game.AddPlugin();
            }
        }

        [Fact]
        public void UiLabel_ShowsRussianInTheSourceCase()
        {
            Assert.Equal("Играть", Program.Render(Program.Label("Play", null)));
            Assert.Equal("ИГРАТЬ", Program.Render(Program.Label("PLAY", null)));
        }

        [Fact]
        public void UiLabel_LeavesInputChatAndCyrillicAsWritten()
        {
            var input = new GameObject("InputField").AddComponent<TMP_InputField>();
            input.textComponent = Program.Label("Play", input.transform);
            Assert.Equal("Play", Program.Render(input.textComponent));
            Assert.Equal("Play", Program.Render(Program.Label("Play", null, "ChatMessage(Clone)")));
            Assert.Equal("Играть Play", Program.Render(Program.Label("Играть Play", null)));
        }

        [Fact]
        public void CardLabels_ShowTheRussianCardFoundByIdOrSourceCard()
        {
            // The first card is found by id despite (Clone); the second only through its source
            // card, since Variant matches no id.
            foreach (CardInfo card in new[] { Program.Card("Laser(Clone)", "Laser", null), Program.Card("Variant", "Laser", Program.Card("Laser", "Laser", null)) })
            {
                var displayer = new GameObject("CardBase").AddComponent<CardInfoDisplayer>();
                displayer.transform.SetParent(card.transform);
                displayer.nameText = Program.Label("LASER", displayer.transform);
                Assert.Equal("ЛАЗЕР", Program.Render(displayer.nameText));
                Assert.Equal("Пули становятся лучом, прожигающим стены.", Program.Render(Program.Label("Your bullets become a beam that burns through walls.", displayer.transform)));
                // Under a card displayer +3s becomes +3 с, while LocaleTests expects a bare
                // GetText with false to leave it unchanged.
                Assert.Equal("+3 с", Program.Render(Program.Label("+3s", displayer.transform)));
            }
        }

        [Fact]
        public void MapName_ShowsTheRussianNameAndKeepsFurtherLines()
        {
            Assert.Equal("Мост\nby someone", Program.Render(Program.Label("Bridge\nby someone", null, "LevelName")));
        }

        [Fact]
        public void CharArray_IsTranslatedWithoutNulsAndKeepsItsLength()
        {
            TMP_Text label = Program.Label(null, null);
            label.SetCharArray("Quit\0\0".ToCharArray());
            Assert.Equal("Выход", Program.Render(label));
            // 6 is the passed array's length with both NULs, though the shown text has none.
            Assert.Equal(6, AccessTools.Field(typeof(TMP_Text), "m_charArray_Length").GetValue(label));
        }

        [Fact]
        public void CardBarBadge_ShowsRussianInitialsOnceTheCardIsAdded()
        {
            var bar = new GameObject("CardBar").AddComponent<CardBar>();
            bar.AddCard(Program.Card("Armor", "Armor", null));
            Assert.Equal("До", Program.Render(bar.GetComponentInChildren<TMP_Text>(true)));
        }

        [Fact]
        public void LegacyText_IsDrawnAndMeasuredInRussianInTheOsFont()
        {
            var label = new GameObject("Text").AddComponent<Text>();
            label.font = new Font("Game font");
            label.text = "Options";
            VertexHelper drawn = label.Rebuild();
            Assert.Equal("Настройки", drawn.text);
            Assert.True(drawn.font.HasCharacter('Я'));
            // Drawing and measuring are expected in Russian, yet the text property keeps Options.
            Assert.Equal(90f, label.preferredWidth);
            Assert.Equal("Options", label.text);
        }

        [Fact]
        public void CyrillicFallback_IsAddedOnceToATmpFontFromTheFontFile()
        {
            // A fresh font, so its fallback table starts empty; after two renders it must hold
            // exactly one fallback, and the font file must have been loaded once.
            var font = new TMP_FontAsset();
            foreach (string text in new[] { "Play", "Quit" })
            {
                TMP_Text label = Program.Label(text, null);
                label.font = font;
                Program.Render(label);
            }
            TMP_FontAsset fallback = Assert.Single(font.fallbackFontAssetTable);
            Assert.Equal("VelsaLix Cyrillic", fallback.name);
            Assert.Equal(AtlasPopulationMode.Static, fallback.atlasPopulationMode);
            Assert.True(fallback.HasCharacter('Я'));
            Assert.Equal(new[] { Game.FontPath }, Game.LoadedFaces);
        }

        [Fact]
        public void CardMenu_ShowsRussianTitlesAndFindsRussianSearches()
        {
            var menu = new GameObject("ToggleCardsMenu").AddComponent<ToggleCardsMenuHandler>();
            // Bouncy's title is expected in Russian, and searches are then matched against that
            // Russian title.
            Assert.Equal("Прыгучие пули", Program.Render(menu.SetupCardVisuals(Program.Card("Bouncy", "Bouncy", null), menu.gameObject)));
            menu.currentSearch = "пули";
            Assert.True(menu.ActiveOnSearch("Bouncy"));
            menu.currentSearch = "лазер";
            Assert.False(menu.ActiveOnSearch("Bouncy"));
            // The plug-in is expected to list its own id among Unbound's client-side mods.
            Assert.Contains(Id, Unbound.clientSideMods);
        }
    }
}
