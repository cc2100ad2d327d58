// Stand-in for UnboundLib, an optional mod that can't be had here: the client-side mod registry
// and the toggle-cards menu, whose entries show each card's title and are searched in English.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace UnboundLib
{
    public static class Unbound
    {
        public static readonly List<string> clientSideMods = new List<string>();

        public static void RegisterClientSideMod(string modId) => clientSideMods.Add(modId);
    }
}

namespace UnboundLib.Utils.UI
{
    public class ToggleCardsMenuHandler : MonoBehaviour
    {
        private readonly Dictionary<string, CardInfo> cards = new Dictionary<string, CardInfo>();
        public string currentSearch = "";

        /// <summary>Builds the card's entry under the menu with a title label.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TMP_Text SetupCardVisuals(CardInfo cardInfo, GameObject parent)
        {
            cards[cardInfo.name] = cardInfo;
            var title = new GameObject("Title").AddComponent<TMP_Text>();
            title.transform.SetParent(parent.transform);
            title.text = cardInfo.cardName;
            return title;
        }

        /// <summary>Tells whether the card with this id matches the search in English.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ActiveOnSearch(string cardId)
        {
            CardInfo card;
            return string.IsNullOrWhiteSpace(currentSearch) || cards.TryGetValue(cardId, out card) &&
                card.cardName.IndexOf(currentSearch.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
