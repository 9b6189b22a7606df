/// <summary>
/// Receives the rune info view's equip, buy and hide actions.
/// </summary>
public interface IRuneInfoViewDelegate
{
	void OnEquipRune(short runeID, short runeSetID);
	void OnBuyRune(short runeID);
	void OnHide();
}
