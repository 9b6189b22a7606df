using System;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One slot of the lobby's team panel: the picked hero's portrait, or a hint text while the slot
/// is empty. A tap on the slot or on its delete button is reported with the cell.
/// </summary>
public class LobbyTeammateCell : LobbyCell
{
    [SerializeField]
    [Header("Teammate")]
    private Text _lblText;
    [SerializeField]
    private GameObject _objReady;
    [SerializeField]
    private GameObject _objPlayerHero;
    [SerializeField]
    private UIButtonView _btnDelete;

    public Action<LobbyTeammateCell> OnTeammateCellClicked = delegate { };
    public Action<LobbyTeammateCell> OnTeammateDeleteClicked = delegate { };

    protected override void Awake()
    {
        base.Awake();
        Command.Clicked += HandleCellClicked;
        _btnDelete.Command.Clicked += HandleDeleteClicked;
    }

    public void SetupText(string text)
    {
        _lblText.text = text;
    }

    public void SetReady(bool ready)
    {
        _objReady.SetActive(ready);
    }

    public void SetPlayerHero(bool isPlayerHero)
    {
        _objPlayerHero.SetActive(isPlayerHero);
    }

    public void ClearCell()
    {
        _cellData = HeroLobbyInfo.None;
        _imgHeroPortrait.sprite = null;
        _lblText.text = string.Empty;
        SetReady(false);
        SetPlayerHero(false);
    }

    private void HandleCellClicked(View button)
    {
        OnTeammateCellClicked(this);
    }

    private void HandleDeleteClicked(View button)
    {
        OnTeammateDeleteClicked(this);
    }
}
