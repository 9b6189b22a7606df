using UnityEngine;
using UISystem;
using Client.UI;


/// <summary>
/// Scroll list that hands its cell delegate and shared cell state to each FriendCell as it appears.
/// </summary>
public class FriendScrollView : UIDynamicScrollView
{
    private IFriendCellDelegate _cellDelegate;

    private FriendCellState _cellState;
    public  FriendCellState CellState
    {
        get
        {
            return _cellState;
        }
        set
        {
            // Cells already on screen are not updated; the new state applies only to cells shown
            // afterwards.
            _cellState = value;
        }
    }

    public void Setup(IScrollViewDelegate scrollViewDelegate, IScrollViewDataSource scrollViewDataSource, IFriendCellDelegate cellDelegate)
    {
        _cellDelegate = cellDelegate;
        base.Setup(scrollViewDelegate, scrollViewDataSource);
    }

    protected override void OnCellWillShow(UIScrollViewCell cell)
    {
        base.OnCellWillShow(cell);
        // Assumes every cell prefab is a FriendCell; any other type gives null and throws.
        var _cell = cell as FriendCell;

        _cell.Delegate = _cellDelegate;
        // Delegate is assigned again on each show because FriendCell.Hide clears it.
        _cell.State = CellState;
    }
}
