/*
 * Harmony patches that translate English text as TextMeshPro and legacy UI labels render, using
 * the Locale loaded in Awake. Each TextMeshPro string passes through RenderTmp, which skips input
 * fields and chat, handles map names and card-bar initials, and otherwise asks Locale with context
 * from the label's card displayer or the card menu being built. When the result holds Cyrillic, a
 * fallback font asset built once from a system font is attached to the label's font. Legacy Text
 * gets its text swapped only during mesh and size calculations. Optional UnboundLib menu patches
 * set the shared menuCard and title bindings and add Russian title search.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VelsaLix
{
    [BepInPlugin(Id, "VelsaLix", "1.0.0")]
    [BepInProcess("Rounds.exe")]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Id = "lanlara.rounds.ru";
        private static readonly Regex Cyrillic = new Regex("[\\u0400-\\u052f]", RegexOptions.Compiled);
        private static readonly string[] WindowsFonts = { "Arial", "Segoe UI", "Tahoma" };
        private static readonly Locale Locale = new Locale();
        /// <summary>
        /// Private card field of CardBarButton read by reflection; every user checks it for null
        /// first.
        /// </summary>
        private static readonly FieldInfo BadgeCard = AccessTools.Field(typeof(CardBarButton), "card");
        /// <summary>
        /// Labels the card menu set to a card's name, mapped to that card's translation; keys are
        /// weak, so this table does not keep labels alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Text, CardTranslation> MenuTitles = new ConditionalWeakTable<TMP_Text, CardTranslation>();
        /// <summary>
        /// Private FontData of legacy Text, used to swap its font.
        /// </summary>
        private static readonly FieldInfo LegacyFontData = AccessTools.Field(typeof(Text), "m_FontData");
        private static ManualLogSource log;
        private static Font systemFont;
        private static string systemFontPath;
        private static TMP_FontAsset fallback;
        /// <summary>
        /// Set before the first attempt, so font creation is tried at most once even when it fails.
        /// </summary>
        private static bool fontInitialized;
        private Harmony harmony;
        [ThreadStatic]
        private static CardInfo menuCard;
        /// <summary>
        /// The currentSearch field, looked up from the menu handler's type on first use and reused
        /// afterwards.
        /// </summary>
        private static FieldInfo searchField;

        /// <summary>
        /// Locale files are read from VelsaLix_locale beside the plugin assembly. If any core patch
        /// fails, every patch of this Harmony instance is removed and startup stops, so no partial
        /// set stays active. UnboundLib patches come later, and their failure only logs a warning
        /// and keeps the core patches.
        /// </summary>
        private void Awake()
        {
            log = Logger;
            string directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            Locale.Load(Path.Combine(directory, "VelsaLix_locale"), log);

            harmony = new Harmony(Id);
            try
            {
                Attach(typeof(TMP_Text), "StringToCharArray", "TranslateTmp");
                Attach(typeof(TMP_Text), "SetTextArrayToCharArray", "TranslateTmpArray", finalizer: "RestoreTmpArrayLength");
                // Text declares more than one OnPopulateMesh, so the VertexHelper overload is
                // named; the two property getters are found by name alone. All three get the same
                // prefix and finalizer.
                foreach (string method in new[] { "OnPopulateMesh", "get_preferredWidth", "get_preferredHeight" })
                    Attach(typeof(Text), method, prefix: "TranslateLegacy",
                        arguments: method == "OnPopulateMesh" ? new[] { typeof(VertexHelper) } : null,
                        finalizer: "RestoreLegacy");
                Attach(typeof(CardBar), "AddCard", postfix: "CardAdded");
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                log.LogError(error);
                return;
            }

            try
            {
                PatchUnbound();
            }
            catch (Exception error)
            {
                log.LogWarning("UnboundLib UI compatibility: " + error.Message);
            }
        }

        /// <summary>
        /// Throws when the type does not declare the method, which the catch blocks in Awake treat
        /// as failure. Hook names refer to static methods of this class.
        /// </summary>
        private void Attach(Type type, string methodName, string prefix = null, Type[] arguments = null,
            string finalizer = null, string postfix = null)
        {
            MethodInfo original = AccessTools.DeclaredMethod(type, methodName, arguments);
            if (original == null)
                throw new MissingMethodException(type.FullName, methodName);
            harmony.Patch(original, prefix: Hook(prefix), postfix: Hook(postfix), finalizer: Hook(finalizer));
        }

        private static HarmonyMethod Hook(string name) =>
            name == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Plugin), name));

        /// <summary>
        /// Does nothing when UnboundLib's menu handler type is absent. The set_text prefix only
        /// acts while the SetupCardVisuals prefix has menuCard set. RegisterClientSideMod is called
        /// with the plugin id, statically or on Unbound.Instance, and skipped when neither is
        /// available.
        /// </summary>
        private void PatchUnbound()
        {
            Type type = AccessTools.TypeByName("UnboundLib.Utils.UI.ToggleCardsMenuHandler");
            if (type == null)
                return;
            Attach(typeof(TMP_Text), "set_text", "BindMenuTitle");
            Attach(type, "SetupCardVisuals", "StartCardMenu", finalizer: "FinishCardMenu");
            Attach(type, "ActiveOnSearch", postfix: "SearchRussianTitle");

            Type unbound = AccessTools.TypeByName("UnboundLib.Unbound");
            MethodInfo register = AccessTools.Method(unbound, "RegisterClientSideMod", new[] { typeof(string) });
            if (register == null)
                return;
            object instance = register.IsStatic ? null : AccessTools.Property(unbound, "Instance").GetValue(null, null);
            if (register.IsStatic || instance != null)
                register.Invoke(instance, new object[] { Id });
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the finalizer; keeping the previous value lets
        /// nested calls restore it, and the finalizer runs even when the original throws.
        /// </summary>
        private static void StartCardMenu(CardInfo __0, out CardInfo __state)
        {
            __state = menuCard;
            menuCard = __0;
        }

        private static void FinishCardMenu(CardInfo __state) => menuCard = __state;

        /// <summary>
        /// Binds a label only when the text being set equals the menu card's name, ignoring case,
        /// and the card has a translation. Remove comes first because ConditionalWeakTable.Add
        /// throws on an existing key.
        /// </summary>
        private static void BindMenuTitle(TMP_Text __instance, string __0)
        {
            if (!menuCard || string.IsNullOrEmpty(__0) || !string.Equals(__0, menuCard.cardName, StringComparison.OrdinalIgnoreCase))
                return;
            CardTranslation card = Locale.FindCard(menuCard);
            if (card == null)
                return;
            MenuTitles.Remove(__instance);
            MenuTitles.Add(__instance, card);
        }

        /// <summary>
        /// Acts only when the original search missed: it then checks whether the trimmed
        /// currentSearch text occurs in the Russian title of the card found by the first argument
        /// as id.
        /// </summary>
        private static void SearchRussianTitle(object __instance, string __0, ref bool __result)
        {
            if (__result || String.IsNullOrEmpty(__0))
                return;
            if (searchField == null)
                searchField = AccessTools.Field(__instance.GetType(), "currentSearch");
            string search = searchField == null ? null : searchField.GetValue(__instance) as string;
            if (String.IsNullOrWhiteSpace(search))
                return;
            CardTranslation card = Locale.FindCardById(__0);
            if (card != null)
                __result = card.RussianTitle.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void TranslateTmp(TMP_Text __instance, ref string __0)
        {
            __0 = RenderTmp(__instance, __0);
        }

        /// <summary>
        /// __state keeps the original m_charArray_Length for the finalizer. Trailing '\0' padding
        /// is trimmed before rendering, so a buffer "Hi\0\0" with length 4 renders "Hi". The array
        /// and length are replaced only when the text changed.
        /// </summary>
        private static void TranslateTmpArray(TMP_Text __instance, ref char[] __0, ref int ___m_charArray_Length, out int __state)
        {
            __state = ___m_charArray_Length;
            if (__0 == null || __state <= 0 || __state > __0.Length)
                return;
            int length = __state;
            while (length > 0 && __0[length - 1] == '\0')
                --length;
            if (length == 0)
                return;
            string source = new string(__0, 0, length);
            string rendered = RenderTmp(__instance, source);
            if (rendered == source)
                return;
            __0 = rendered.ToCharArray();
            ___m_charArray_Length = __0.Length;
        }

        /// <summary>
        /// Finalizer that writes the saved length back after the original method, even when it
        /// threw.
        /// </summary>
        private static void RestoreTmpArrayLength(ref int ___m_charArray_Length, int __state) =>
            ___m_charArray_Length = __state;

        private static string RenderTmp(TMP_Text label, string original)
        {
            if (String.IsNullOrWhiteSpace(original))
                return original;
            // Text already in Cyrillic is left unchanged but still gets the fallback font.
            if (Cyrillic.IsMatch(original))
            {
                EnsureTmpFont(label.font);
                return original;
            }
            if (original.Length < 2)
                return original;

            // Editable input text and chat messages are never translated.
            var input = label.GetComponentInParent<TMP_InputField>();
            if (input && input.textComponent == label)
                return original;

            if (label.name.IndexOf("ChatMessage", StringComparison.OrdinalIgnoreCase) >= 0)
                return original;

            // Map-name labels use the map lookup, and get the fallback font only when something
            // was translated.
            if (label.name == "LevelName")
            {
                string translatedMap = Locale.GetMapName(original);
                if (translatedMap != original)
                    EnsureTmpFont(label.font);
                return translatedMap;
            }

            var badge = label.GetComponentInParent<CardBarButton>();
            var badgeCard = badge && BadgeCard != null ? BadgeCard.GetValue(badge) as CardInfo : null;
            string translated;
            // A two-letter label on a card-bar button that starts the card's name is treated as
            // its initials and rebuilt from the Russian title.
            if (badgeCard && original.Length == 2 && badgeCard.cardName != null &&
                badgeCard.cardName.StartsWith(original, StringComparison.OrdinalIgnoreCase))
                translated = Initials(badgeCard, original);
            else
            {
                // Card context comes from an enclosing CardInfoDisplayer's CardInfo, else from the
                // menu card being built; that card's translation is preferred over the menu-title
                // binding. A label counts as a title if it is the displayer's nameText, is named
                // Text_Name, or is bound in MenuTitles.
                var displayer = label.GetComponentInParent<CardInfoDisplayer>();
                var currentCard = displayer ? displayer.GetComponentInParent<CardInfo>() : menuCard;
                CardTranslation menuCardTranslation;
                bool menuTitle = MenuTitles.TryGetValue(label, out menuCardTranslation);
                bool title = displayer && displayer.nameText == label || label.name == "Text_Name" || menuTitle;
                translated = Locale.GetText(original, displayer || currentCard || menuTitle, Locale.FindCard(currentCard) ?? menuCardTranslation, title);
            }
            if (translated != original && Cyrillic.IsMatch(translated))
                EnsureTmpFont(label.font);
            return translated;
        }

        /// <summary>Русские начальные буквы: «Лазер» → «Ла», «Доспехи» → «До».</summary>
        private static string Initials(CardInfo card, string original)
        {
            // Keeps the English initials when there is no translation or the Russian title is
            // shorter than two characters.
            var translation = Locale.FindCard(card);
            if (translation == null || translation.RussianTitle.Length < 2)
                return original;
            return char.ToUpperInvariant(translation.RussianTitle[0]) + translation.RussianTitle.Substring(1, 1).ToLowerInvariant();
        }

        /// <summary>
        /// Runs after CardBar.AddCard and marks the TextMeshPro label of each button holding the
        /// added card as changed, so it is rendered again now that the button is linked to that
        /// card.
        /// </summary>
        private static void CardAdded(CardBar __instance, CardInfo __0)
        {
            if (!__0 || BadgeCard == null)
                return;
            foreach (var button in __instance.GetComponentsInChildren<CardBarButton>(true))
                if ((CardInfo)BadgeCard.GetValue(button) == __0)
                {
                    var text = button.GetComponentInChildren<TMP_Text>(true);
                    if (text) text.havePropertiesChanged = true;
                }
        }

        /// <summary>
        /// The first call builds the fallback; every call then adds it to the given font's fallback
        /// table at most once. A null primary only triggers that one-time setup, as the legacy path
        /// uses it.
        /// </summary>
        private static void EnsureTmpFont(TMP_FontAsset primary)
        {
            if (!fontInitialized)
            {
                fontInitialized = true;
                try
                {
                    // Asks the OS for a dynamic font under the listed family names at size 32; the
                    // atlas is only built if Unity returns one.
                    systemFont = Font.CreateDynamicFontFromOSFont(WindowsFonts, 32);
                    if (systemFont)
                        fallback = CreateCyrillicAtlas();
                    if (fallback)
                    {
                        fallback.name = "VelsaLix Cyrillic";
                        // Keeps Unity from unloading the runtime-created asset during unused-asset
                        // cleanup.
                        fallback.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    else
                    {
                        log.LogWarning("No system Cyrillic font could be loaded.");
                    }
                }
                catch (Exception error)
                {
                    log.LogWarning("Cyrillic font: " + error);
                }
            }
            if (!fallback || !primary || primary == fallback)
                return;
            var fallbacks = primary.fallbackFontAssetTable ?? (primary.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>());
            if (!fallbacks.Contains(fallback))
                fallbacks.Add(fallback);
        }

        /// <summary>
        /// Records the first listed font file found in the system Fonts folder. A separate,
        /// temporary Harmony instance redirects FontEngine.LoadFontFace for the dynamic font to
        /// that file while the asset is created, and is removed in finally even when creation
        /// fails.
        /// </summary>
        private static TMP_FontAsset CreateCyrillicAtlas()
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            foreach (string name in new[] { "arial.ttf", "segoeui.ttf", "tahoma.ttf" })
            {
                string path = Path.Combine(fonts, name);
                if (File.Exists(path)) { systemFontPath = path; break; }
            }
            var fontFace = new Harmony("lanlara.rounds.ru.font");
            if (systemFontPath != null)
            {
                MethodInfo loadFace = AccessTools.Method(typeof(FontEngine), "LoadFontFace", new[] { typeof(Font), typeof(int) });
                fontFace.Patch(loadFace, prefix: Hook("LoadSystemFontFace"));
            }
            try
            {
                var asset = TMP_FontAsset.CreateFontAsset(systemFont);
                if (!asset)
                    return null;
                var missing = new StringBuilder();
                // The final character is a combining acute accent. Each character is added to the
                // atlas as it is checked; any missing characters are only logged.
                foreach (char c in "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя́")
                    if (!asset.HasCharacter(c, false, true))
                        missing.Append(c);
                if (missing.Length != 0)
                    log.LogWarning("Missing Cyrillic font characters: " + missing);
                // Static mode stops glyphs from being added at runtime, so the atlas keeps the
                // characters added above.
                asset.atlasPopulationMode = AtlasPopulationMode.Static;
                return asset;
            }
            finally
            {
                fontFace.UnpatchSelf();
            }
        }

        /// <summary>
        /// Returning false skips the original LoadFontFace and supplies __result from the font file
        /// path; any other font goes through the original.
        /// </summary>
        private static bool LoadSystemFontFace(Font __0, int __1, ref FontEngineError __result)
        {
            if (__0 != systemFont)
                return true;
            __result = FontEngine.LoadFontFace(systemFontPath, __1);
            return false;
        }

        /// <summary>
        /// Text stays null when TranslateLegacy changed nothing, which tells RestoreLegacy to leave
        /// m_Text alone.
        /// </summary>
        private struct LegacyState { internal string Text; }

        /// <summary>
        /// Swaps m_Text for its translation only for the patched call; RestoreLegacy puts the
        /// English back afterwards, so the stored text never changes and is translated again on
        /// each call. No card context is used here.
        /// </summary>
        private static void TranslateLegacy(Text __instance, ref string ___m_Text, out LegacyState __state)
        {
            __state = default(LegacyState);
            if (String.IsNullOrWhiteSpace(___m_Text) ||
                __instance.name.IndexOf("ChatMessage", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            var input = __instance.GetComponentInParent<InputField>();
            if (input && input.textComponent == __instance)
                return;

            string translation = Locale.GetText(___m_Text, false, null, false);
            if (translation == ___m_Text)
                return;
            if (Cyrillic.IsMatch(translation))
            {
                Font font = __instance.font;
                // Only a font lacking a capital Cyrillic letter is replaced, by writing the system
                // font into the private FontData; this font change is not undone.
                if (font && !font.HasCharacter('Я'))
                {
                    EnsureTmpFont(null);
                    var data = LegacyFontData == null ? null : LegacyFontData.GetValue(__instance) as FontData;
                    if (systemFont && data != null)
                        data.font = systemFont;
                }
            }
            __state.Text = ___m_Text;
            ___m_Text = translation;
        }

        private static void RestoreLegacy(ref string ___m_Text, LegacyState __state)
        {
            if (__state.Text != null)
                ___m_Text = __state.Text;
        }
    }
}
