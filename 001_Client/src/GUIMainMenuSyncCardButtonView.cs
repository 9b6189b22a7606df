/*
 * Sync card that expands to reveal separate solo and party objects in place of its label, growing
 * by _scaleFactor. It collapses back when the card is reset.
 */
using UnityEngine;
using DG.Tweening;

public class GUIMainMenuSyncCardButtonView : GUIMainMenuCardButtonView
{
    [Header("GUIMainMenuSyncCardButtonView")]
    [SerializeField] GameObject _objSyncSolo;
    [SerializeField] GameObject _objSyncParty;
    [SerializeField] GameObject _objSyncLabel;
    [SerializeField] float _scaleFactor = 1.1f;

    Vector2 _initialSize;
    RectTransform _rt;
    protected override void Awake()
    {
        base.Awake();
        _rt = this.GetComponent<RectTransform>();
        // Captured once in Awake; ShowInnerContent and HideInnerContent size the card relative to
        // it, so they rely on Awake having run.
        _initialSize = _rt.sizeDelta;
    }

    public void ShowInnerContent()
    {
        _objSyncParty.SetActive(true);
        _objSyncSolo.SetActive(true);
        _objSyncLabel.SetActive(false);
        Enable = false;
        // With the default factor of 1.1, a 200x100 card becomes 220x110. The card's own Enable
        // stays off while it is expanded.
        this.GetComponent<RectTransform>().sizeDelta = _initialSize * _scaleFactor;
    }

    void HideInnerContent()
    {
        _objSyncParty.SetActive(false);
        _objSyncSolo.SetActive(false);
        _objSyncLabel.SetActive(true);
        Enable = true;
        this.GetComponent<RectTransform>().sizeDelta = _initialSize;
    }

    public override void ResetCard()
    {
        base.ResetCard();
        // Colors are restored first, then the card collapses to its initial size.
        HideInnerContent();
    }
}
