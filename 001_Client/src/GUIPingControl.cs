/*
 * Shows the current network ping as a number and tints its highlight and labels between good and
 * bad colors. Update polls the network layer's ping every five seconds and feeds it to UpdatePing.
 * The threshold and color setters recolor immediately using the last ping. Colors come from
 * mapping the ping linearly from the good threshold (0) to the bad threshold (1), clamped outside
 * that range.
 */
using DG.Tweening;
using Network;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UISystem;

public class GUIPingControl : View
{
    const float _updateTime = 5f;
    [Header("Ping label")]
    [SerializeField]
    TextMeshProUGUI _lblPing;

    [SerializeField]
    TextMeshProUGUI _lblPingMS;

    [SerializeField]
    Color _clrLabelGoodPing;

    [SerializeField]
    Color _clrLabelBadPing;

    [SerializeField]
    [Header("Ping hightlight")]
    Image _imgPing;

    [SerializeField]
    Color _clrGoodPing;

    [SerializeField]
    Color _clrBadPing;

    [SerializeField]
    int _goodPing;

    [SerializeField]
    int _badPing;

    int _ping;
    NetworkLayer _netLayer;
    float _step;

    #region --Publics--
    private void Awake()
    {
        _netLayer = NetworkLayer.Instance;
    }
  
    public void UpdatePing(int value)
    {
        _lblPing.text = value.ToString();
        _ping = value;
        UpdatePingVisual();
    }

    public void SetupPingThresholds(int goodPing, int badPing)
    {
        _goodPing = goodPing;
        _badPing = badPing;

        UpdatePingVisual();
    }

    public void SetupPingColors(Color goodPing, Color badPing)
    {
        _clrGoodPing = goodPing;
        _clrBadPing = badPing;
        UpdatePingVisual();
    }

    public void SetupPingLabelColors(Color goodPing, Color badPing)
    {
        _clrLabelGoodPing = goodPing;
        _clrLabelBadPing = badPing;
        UpdatePingVisual();
    }

  
    #endregion

    #region --Privates--
    private void Update()
    {
        _step -= Time.deltaTime;

        // _step starts at 0, so the first poll happens on the first frame and then every
        // _updateTime seconds.
        if (_step < 0)
        {
            UpdatePing(_netLayer.MetaNetwork.NetworkStatData.Ping);
            _step = _updateTime;
        }
        
    }

    private void UpdatePingVisual()
    {
        Color highlightClr = _clrGoodPing;
        Color labelClr = _clrLabelGoodPing;

        if (_ping > _goodPing)
        {
            highlightClr = _clrGoodPing;
            labelClr = _clrLabelGoodPing;
        }

        // With thresholds of 100 and 300, a ping of 200 maps to 0.5 and gets the midpoint colors.
        // A ping of 50 maps to -0.25 and stays good, and 400 maps to 1.5 and is fully bad.
        float percent = GetMappedPercent(_goodPing, _badPing, _ping);

        if (percent < 0)
        {
            highlightClr = _clrGoodPing;
            labelClr = _clrLabelGoodPing;
        }
        else if (percent > 1)
        {
            highlightClr = _clrBadPing;
            labelClr = _clrLabelBadPing;
        }
        else
        {
            highlightClr = Color.Lerp(_clrGoodPing, _clrBadPing, percent);
            labelClr = Color.Lerp(_clrLabelGoodPing, _clrLabelBadPing, percent);
        }

        _imgPing.color = highlightClr;
        _lblPing.color = labelClr;
        // The units label takes the same color as the number label.
        _lblPingMS.color = labelClr;
    }

    private float GetMappedPercent(float minValue, float maxValue, float value)
    {
        return (value - minValue) / (maxValue - minValue);
    }

    #endregion
}
