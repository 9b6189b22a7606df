/*
 * Shows one ability icon that reports its icon path, header and overview text when tapped. Setup
 * fills it and reactivates it; Clear hides it and turns off click reporting.
 */
using System;
using Client;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class LobbyAbilityButton : View
{
    public Action<string, string, string> Clicked = (iconPath, header, overview) => { };

    public Image IconImage;

    [SerializeField]
    private Button _button;

    private string _pathToIcon;
    private string _abilityOverviewHeader;
    private string _abilityOverview;
    private bool _clear;

    void Awake()
    {
        _button.onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        if(_clear == false)
            Clicked(_pathToIcon, _abilityOverviewHeader, _abilityOverview);
    }

    public void Setup(string pathToIcon, string abilityOverviewHeader, string abilityOverview)
    {
        _abilityOverviewHeader = abilityOverviewHeader;
        _abilityOverview = abilityOverview;
        // The sprite is reloaded only when the path changes. After Clear the stored path is empty,
        // so any non-empty path reloads and reactivates; an empty path leaves the button hidden
        // and clicks still ignored.
        if(_pathToIcon != pathToIcon)
        {
            if(_button.gameObject.activeSelf == false)
                _button.gameObject.SetActive(true);
            _pathToIcon = pathToIcon;
            IconImage.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(pathToIcon);
            _clear = false;
        }
    }

    public void Clear()
    {
        _pathToIcon = string.Empty;
        _clear = true;
        if(_button.gameObject.activeSelf == true)
            _button.gameObject.SetActive(false);
    }
}
