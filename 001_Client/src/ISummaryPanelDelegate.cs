/*
 * Receives the summary panel's taps: two currency purchases, a build rune, edit build.
 */
using UISystem;

public interface ISummaryPanelDelegate
{
	void OnBtnBuyHeroRareCurrency(View button);
	void OnBtnBuyHeroUncomCurrency(View button);
	void OnBtnRuneInBuildClicked(View button);
	void OnBtnEditBuildClicked(View button);
}
