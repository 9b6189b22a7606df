/*
 * Fills one player's card on the loading screen: player and hero names, hero portrait, role icon,
 * card colours, and rune icons spawned from the scene pool into a horizontal layout. Each setter
 * works on its own fields, so they can be called in any order.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerLoadingView : MonoBehaviour
{
    private const string PATH_RUNE_ICON = "Assets/_DATA/GUI/windows/3_5_loading_screen/RuneItem.prefab";

    [SerializeField]
    TextMeshProUGUI PlayerNameText;
    [SerializeField]
    Image PlayerNameHighlight;
    [SerializeField]
    Image HeroImage;
    [SerializeField]
    Image HeroRole;
    [SerializeField]
    TextMeshProUGUI HeroNameText;

    [SerializeField]
    Image Background;
    [SerializeField]
    Image Foreground;

    [SerializeField]
    HorizontalLayoutGroup RunesParent;

    /// <summary>
    /// Used when SetHeroImage receives null.
    /// </summary>
    public Sprite emptyHeroPortrait;

    public void SetHeroImage(Sprite heroPortrait)
    {
        if (heroPortrait != null)
        {
            HeroImage.sprite = heroPortrait;
        }
        else
        {
            HeroImage.sprite = emptyHeroPortrait;
        }
    }

    public void SetHeroRole(Sprite heroRole)
    {
        HeroRole.sprite = heroRole;
        // The role Image is turned off when there is no sprite so it doesn't draw as a plain
        // rectangle.
        HeroRole.enabled = heroRole != null;
    }

    public void SetHeroName(string name)
    {
        HeroNameText.text = name;
    }

    public void SetPlayerName(string name)
    {
        PlayerNameText.text = name;
    }

    public void SetHeroColors(Color cardColor, Color nameColor, Color highlightColor)
    {
        Background.color = cardColor;
        // The card colour tints both the background and the foreground.
        Foreground.color = cardColor;

        PlayerNameText.color = nameColor;
        PlayerNameHighlight.color = highlightColor;
    }

    /// <summary>
    /// Null or empty icon arrays do nothing. runeColors is indexed alongside runeIcons, so it must
    /// be at least as long. Each call adds icons without removing earlier ones.
    /// </summary>
    public void SetupRuneIcons(Sprite[] runeIcons, Color[] runeColors)
    {
        if (runeIcons == null || runeIcons.Length == 0)
        {
            return;
        }

        for (int i = 0; i < runeIcons.Length; i++)
        {
            var runeIcon = Client.NotSingleton<Client.GameObjectsPool>
                .InstanceForScene(gameObject.scene)
				.SpawnAndReturnComponent<Image>( 
                PATH_RUNE_ICON, 
                false);

            runeIcon.sprite = runeIcons[i];
            runeIcon.color = runeColors[i];

            runeIcon.transform.SetParent(RunesParent.transform);
            // Reparenting keeps world scale, so the local scale is reset to 1 for the layout.
            runeIcon.transform.localScale = Vector3.one;
        }
    }
}
