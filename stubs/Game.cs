// Stand-in for the game's own card classes (global namespace), which can't be had here.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class CardInfo : MonoBehaviour
{
    public string cardName;
    public CardInfo sourceCard;
}

public class CardInfoDisplayer : MonoBehaviour
{
    public TMP_Text nameText;
}

public class CardBarButton : MonoBehaviour
{
    internal CardInfo card;
}

public class CardBar : MonoBehaviour
{
    /// <summary>
    /// Adds a button whose label shows the first two letters of the card's name. The label is laid
    /// out before the button is given its card.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCard(CardInfo card)
    {
        var button = new GameObject("CardBarButton").AddComponent<CardBarButton>();
        button.transform.SetParent(transform);
        var label = new GameObject("Text").AddComponent<TMP_Text>();
        label.transform.SetParent(button.transform);
        label.text = card.cardName.Substring(0, 2);
        label.ForceMeshUpdate();
        button.card = card;
    }
}
