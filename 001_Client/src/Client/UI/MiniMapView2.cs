/*
 * Holds the minimap's references, switches it between small and large layouts by playing legacy
 * Animation clips, and drives the two Roshan bonus bars. Awake caches the Animation component,
 * which Large and Small both use. Start puts the map in its small layout without animating.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
	public class MiniMapView2 : UISystem.View
	{
		public SpriteRenderer Background;

		public PlanarBillboardSetBehaviour IconsSet;

		public Button AttackPingButton;

		public Button DefensePingButton;

		public Button WarningPingButton;

		public Button RoshanPingButton;

		public Gesture Gesture;

		public RectTransform ContentArea;

		[SerializeField]
		private GUIRoshanView leftRoshanView;
		[SerializeField]
		private GUIRoshanView rightRoshanView;

		private Animation animation;

		public Sprite BackgroundImage
		{
			set
			{
				this.Background.sprite = value;
			}
		}

		private void Awake()
		{
			this.animation = base.GetComponent<Animation> ();
		}

		private void Start()
		{
			this.Small (false);
		}

		/// <summary>
		/// Both branches play the clip; the non-animated one sets normalizedTime to 1 so the clip
		/// jumps to its final pose instead of playing through.
		/// </summary>
		public void Large(bool animated)
		{
			if (animated) 
			{
			    this.animation.Play("MinimapSmallToLarge");
			} 
			else 
			{
			    this.animation.Play("MinimapSmallToLarge");
				this.animation["MinimapSmallToLarge"].normalizedTime = 1f;
			}
		}

		public void Small(bool animated)
		{
			if (animated) 
			{
			    this.animation.Play("MinimapLargeToSmall");
			} 
			else 
			{
			    this.animation.Play("MinimapLargeToSmall");
				this.animation["MinimapLargeToSmall"].normalizedTime = 1f;
			}
		}

		/// <summary>
		/// true gives the left bar ally colours and the right bar enemy colours; false swaps them.
		/// A bar that isn't assigned is skipped.
		/// </summary>
		public void SetAllyInLeft(bool allyInLeft)
		{
			if (allyInLeft)
			{
				if (leftRoshanView != null)
					leftRoshanView.SetupAlly();
				if (rightRoshanView)
					rightRoshanView.SetupEnemy();
			}
			else
			{
				if (leftRoshanView != null)
					leftRoshanView.SetupEnemy();
				if (rightRoshanView)
					rightRoshanView.SetupAlly();
			}
		}

		/// <summary>
		/// The count is passed straight to the left bar, which only accepts 0 to 3.
		/// </summary>
		public void SetRoshanBonusLeft(int bonuses)
		{
			if (leftRoshanView != null)
				leftRoshanView.SetActiveBonuses(bonuses);
		}

		public void SetRoshanBonusRight(int bonuses)
		{
			if (rightRoshanView != null)
				rightRoshanView.SetActiveBonuses(bonuses);
		}
	}
}
