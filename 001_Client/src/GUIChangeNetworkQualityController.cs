/*
 * Builds a toggle list of network quality settings and reports the chosen one through
 * NetworkSettingsChanged. Each SetNetworkQualityParameters call stores the parameters under a new
 * integer key and adds a toggle whose Id is that key. The first toggle reuses the view's template,
 * and later ones are instantiated copies. Toggle handlers are attached in ShowWindow and removed
 * in HideWindow, so a toggle added while the window is shown gets its handler only on the next
 * ShowWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Network.Client;
using UISystem;

public class GUIChangeNetworkQualityController : BaseWindowController
{
    private readonly List<UIToolbarView> _networkQualityItems = new List<UIToolbarView>();
    private readonly Dictionary<int, NetworkQualityParameters> _qualitySetingses = new Dictionary<int, NetworkQualityParameters>();

    private readonly string _formatLagOn = "Ping {0}/Jit {1}/Bad {2}%/BigPing {3}";
    private readonly string _formatLagOf = "Lag off";


    private ValueChangedDelegate<NetworkQualityParameters> sq;

    /// <summary>
    /// The key of the last reported item, or -1 before any report.
    /// </summary>
    int selected = -1;
    public event ValueChangedDelegate<NetworkQualityParameters> NetworkSettingsChanged
    {
        add { sq += value; }
        remove { sq -= value; }
    }

    public GUIChangeNetworkQualityController(UIData data, Constants.WindowType type) : base(data, type)
    {

    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        for (var i = 0; i < _networkQualityItems.Count; i++)
        {
            _networkQualityItems[i].Command.Toggled += OnItemClicked;
        }
    }

    public override void HideWindow()
    {
        for (var i = 0; i < _networkQualityItems.Count; i++)
        {
            _networkQualityItems[i].Command.Toggled -= OnItemClicked;
        }

        base.HideWindow();
    }

    public void SetNetworkQualityParameters(NetworkQualityParameters networkQualityParameters, bool select)
    {
        var keys = _qualitySetingses.Keys;
        // Keys grow from 0, and each new key is one more than the largest. For example, keys 0, 1
        // and 2 give 3.
        var key = keys != null && keys.Count != 0 ? keys.Max() + 1 : 0;

        _qualitySetingses.Add(key, networkQualityParameters);

        CreateToggle(key, _qualitySetingses[key]);
        
        if (select)
        {
            // Reports the selection directly, without changing any toggle's state.
            OnItemClicked(key, true);
        }
    }

    private void CreateToggle(int key, NetworkQualityParameters networkQualityParameters)
    {

        var view = View as GUIChangeNetworkQualityView;

        UIToolbarView uiToolbarView;

        if (_networkQualityItems.Count == 0)
        {
            uiToolbarView = view.TlbrTemplate;
        }
        else
        {
            uiToolbarView = UnityEngine.Object.Instantiate(view.TlbrTemplate.gameObject).GetComponent<UIToolbarView>();
        }

        uiToolbarView.SetText          (networkQualityParameters.mSimulateLags
            ? string.Format(_formatLagOn,
                networkQualityParameters.Ping,
                networkQualityParameters.Jitter,
                networkQualityParameters.BadChannelPercent,
                networkQualityParameters.BadChannelLag)
            : _formatLagOf);

        uiToolbarView.Id = key;
        uiToolbarView.transform.SetParent    (view.LayoutGroup.transform);          
        uiToolbarView.SetGroup               (view.TglGroup);
        _networkQualityItems.Add             (uiToolbarView);
        // The scale is reset after reparenting, because SetParent keeps the world transform by
        // default.
        uiToolbarView.transform.localScale = UnityEngine.Vector3.one;
    }
    
    private void OnItemClicked(int itemId, bool value)
    {
       // Nothing happens with no subscribers, when the item is already selected, or when value is
       // false. So turning a toggle off sends no event, and clicking the selected one again is
       // ignored.
       if (sq != null && selected != itemId)
       {
           if (value)
           {
               selected = itemId;
               sq(_qualitySetingses[itemId]);
           }
       }
    }
}
