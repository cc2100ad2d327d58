// The start: does the mod loader's part (adds the plug-in, so Awake loads the tables and applies
// the patches), then the game's part: labels that show game text, printing what each shows.
using System;
using HarmonyLib;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;
using VelsaLix;

internal static class Program
{
    /// <summary>
    /// Every label made by Label shares this font, so the closing fallback printout lists what
    /// rendering them all added to it; the tests expect a single Cyrillic fallback.
    /// </summary>
    internal static readonly TMP_FontAsset GameFont = new TMP_FontAsset { name = "Game SDF" };

    private static void Main()
    {
        // Must come first: AddComponent runs the plug-in's Awake at once, so its patch on the text
        // setter is in place before any label below sets text.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // The tests expect the case kept (PLAY gives ИГРАТЬ) and text already in Cyrillic left as
        // written.
        foreach (string text in new[] { "Play", "PLAY", "25% Damage", "Cards Per Line: 5", "Toggle card bar keybind: Tab",
            "POINT TO TEAM <color=#FF8800>ORANGE</color>", "Уже по-русски" })
            Show("Menu label", Label(text, null));

        // Armor gets no displayer; it is only the source card of ArmorVariant, whose own object
        // name matches no card id.
        var armor = Card("Armor", "Armor", null);
        Display(Card("Laser(Clone)", "Laser", null), "Your bullets become a beam that burns through walls.", "+3s");
        Display(Card("ArmorVariant", "Armor", armor), "Blocks part of the damage you take.", "+5 hp/s");

        // The tests expect only the first line of a LevelName label translated and the later lines
        // kept.
        Show("Map name", Label("Canyon\nby the community", null, "LevelName"));

        var charArray = Label(null, null);
        // Trailing NULs pad the array; the tests expect the shown text without them, and the
        // length read by reflection below to stay the full array length.
        charArray.SetCharArray("Quit\0\0\0".ToCharArray());
        Show("Char array", charArray);
        Console.WriteLine("Char array length after the call: " + AccessTools.Field(typeof(TMP_Text), "m_charArray_Length").GetValue(charArray));

        var input = new GameObject("InputField").AddComponent<TMP_InputField>();
        // Parented under a TMP_InputField, so the tests expect it shown as typed, like the
        // ChatMessage label below.
        input.textComponent = Label("Play", input.transform);
        Show("Input field", input.textComponent);
        Show("Chat", Label("Play", null, "ChatMessage"));

        var bar = new GameObject("CardBar").AddComponent<CardBar>();
        bar.AddCard(Card("Laser", "Laser", null));
        // The badge is the first label under the bar, found depth first; the tests expect AddCard
        // to have set it to the card's Russian initials.
        Show("Card bar badge", bar.GetComponentInChildren<TMP_Text>(true));

        var legacy = new GameObject("Text").AddComponent<Text>();
        legacy.font = new Font("Game font");
        legacy.text = "Options";
        VertexHelper drawn = legacy.Rebuild();
        // The tests expect the drawn text in Russian in an OS font, while legacy.text stays
        // Options.
        Console.WriteLine("Legacy label drawn: " + drawn.text + " in " + drawn.font.name + "; own text: " + legacy.text +
            "; preferred width: " + legacy.preferredWidth);
        var legacyInput = new GameObject("InputField").AddComponent<InputField>();
        legacyInput.textComponent = new GameObject("Text").AddComponent<Text>();
        legacyInput.textComponent.transform.SetParent(legacyInput.transform);
        legacyInput.textComponent.text = "Options";
        Console.WriteLine("Legacy input field drawn: " + legacyInput.textComponent.Rebuild().text);

        Show("Second label", Label("Quit", null));
        Console.WriteLine("Fallbacks of " + GameFont.name + ": " + string.Join(", ", GameFont.fallbackFontAssetTable.ConvertAll(font => font.name)));

        var menu = new GameObject("ToggleCardsMenu").AddComponent<ToggleCardsMenuHandler>();
        foreach (CardInfo card in new[] { Card("Laser", "Laser", null), Card("Bouncy", "Bouncy", null) })
            Show("Card menu title", menu.SetupCardVisuals(card, menu.gameObject));
        foreach (string search in new[] { "прыг", "las" })
        {
            menu.currentSearch = search;
            Console.WriteLine("Card menu search \"" + search + "\": Laser " + menu.ActiveOnSearch("Laser") + ", Bouncy " + menu.ActiveOnSearch("Bouncy"));
        }
        Console.WriteLine("Client-side mods: " + string.Join(", ", Unbound.clientSideMods));
    }

    internal static CardInfo Card(string id, string cardName, CardInfo sourceCard)
    {
        var card = new GameObject(id).AddComponent<CardInfo>();
        card.cardName = cardName;
        card.sourceCard = sourceCard;
        return card;
    }

    /// <summary>Shows a card as the game does: a displayer under the card with its name, description and stat labels.</summary>
    private static void Display(CardInfo card, string description, string amount)
    {
        var displayer = new GameObject("CardBase").AddComponent<CardInfoDisplayer>();
        displayer.transform.SetParent(card.transform);
        // The displayer sits under the card and every label under the displayer, so each label's
        // parent chain reaches both.
        displayer.nameText = Label(card.cardName, displayer.transform);
        Show("Card " + card.name + " name", displayer.nameText);
        Show("Card " + card.name + " description", Label(description, displayer.transform));
        Show("Card " + card.name + " amount", Label(amount, displayer.transform));
    }

    internal static TMP_Text Label(string text, Transform parent, string name = "Text")
    {
        var label = new GameObject(name).AddComponent<TMP_Text>();
        // Parent and font are set before the text because the patched text setter runs at that
        // assignment; a null parent leaves the label a root object.
        label.transform.SetParent(parent);
        label.font = GameFont;
        label.text = text;
        return label;
    }

    /// <summary>Regenerates the label, as the game does each frame, and gives what it shows.</summary>
    internal static string Render(TMP_Text label)
    {
        label.ForceMeshUpdate();
        return label.GetParsedText();
    }

    private static void Show(string what, TMP_Text label) => Console.WriteLine(what + ": " + Render(label));
}
