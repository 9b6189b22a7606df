/*
 * Background view whose promo container is switched with SetActive only when its state actually
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;
using UISystem;

namespace Client.UI
{
	public class GUIMainMenuBackgroundView : View
	{
		[SerializeField] private Image _imgBackground;	
		[SerializeField] private GameObject _objPromoContainer;

		public void SwitchPromoVisibility(bool showPromo)
		{
			if(_objPromoContainer.activeSelf != showPromo)
				_objPromoContainer.SetActive(showPromo);
		}
	}
}
