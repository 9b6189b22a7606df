/*
 * Mission list cell that shows the name of the mission it holds.
 */
using Shared;
using UISystem;
using UnityEngine;
using TMPro;

public class PVEMissionView : UIButtonScrollViewCell
{
    public TextMeshProUGUI MissionName;
    private MissionInfo _missionInfo;
    public MissionInfo MissionInfo
    {
        get
        {
            return _missionInfo;
        }

        set
        {
            _missionInfo = value;
            // The label updates at once; assigning null throws when DisplayName is read.
            MissionName.text = _missionInfo.DisplayName;
        }
    }
}
