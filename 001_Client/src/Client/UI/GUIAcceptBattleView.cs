/*
 * Runs the accept-battle popup: a countdown label and one pooled player cell per participant, each
 * switched between normal, accepted and discarded states. SetPlayersCount must run before the
 * update methods, which do nothing while no cells exist, and Hide despawns the cells back to the
 * pool. Update counts the timer down every frame while it is positive.
 */
using UnityEngine;
using UISystem;
using DG.Tweening;
using TMPro;

namespace Client.UI
{
	public class GUIAcceptBattleView : GUIAlertView
	{
		[Header("Accept battle")]
		[SerializeField] private TextMeshProUGUI _lblTimer;
		[SerializeField] private GameObject _playerParentPanel;

		private AcceptBattlePlayer[] _players;

		private float _time;
		/// <summary>
		/// Starts at int.MinValue so the first rounded timer value always differs and is written to
		/// the label.
		/// </summary>
		private int mShownTime = int.MinValue;
		
		public void SetTimer(float time)
		{
			this._time = time;
		}

		public void SetPlayersCount(int count)
		{
			this._players = new AcceptBattlePlayer[count];
			for(int i = 0; i < this._players.Length; ++i) {
				AcceptBattlePlayer player = GameObjectsPool.InstanceForScene(this.gameObject.scene).SpawnAndReturnComponent<AcceptBattlePlayer>(Constants.PlayerAcceptBattleCellPath);
				player.UpdatePlayerState(AcceptBattlePlayer.State.Normal);
				player.transform.SetParent(this._playerParentPanel.transform, false);
				this._players[i] = player;
			}
		}

		public override void Show(int priority)
		{
			// Showing an already active popup is skipped, so base.Show does not subscribe the
			// button click handlers a second time.
			if (!this.gameObject.activeSelf) {
				base.Show(priority);
				this.SetButtonEnable(true);
			}
		}

		public void UpdateAcceptedPlayersCount(int count)
		{
			if(this._players != null && count <= this._players.Length) {
				for(int i = 0; i < count; ++i) {
					this._players[i].UpdatePlayerState(AcceptBattlePlayer.State.Accepted);
				}
			}
		}

		public void UpdateDiscardedCount(int acceptedCount)
		{
			if(this._players != null && acceptedCount < this._players.Length) {
				// Cells from acceptedCount to the end are marked discarded; with 5 players and 3
				// accepted, cells 3 and 4 change.
				for(int i = acceptedCount; i < this._players.Length; ++i) {
					this._players[i].UpdatePlayerState(AcceptBattlePlayer.State.Discard);
				}
			}
		}

		public override void Hide()
		{
			base.Hide();
			if(this._players != null) {
				for(int i = 0; i < this._players.Length; ++i) {
					if(this._players[i] != null) {
						GameObjectsPool.SafeDespawn(this._players[i].gameObject);
						this._players[i] = null;
					}
				}
			}
		}
		
		public void SetButtonEnable(bool value)
		{
			this.SwitchAcceptButtonInteraction(value);
		}

		private void Update()
		{
			if(this._time > 0f)
			{
				float dt = Time.deltaTime;
				this._time -= dt;
				// The label changes only when the rounded value does, so 3.4 and 2.6 both show 3
				// and leave the text untouched.
				int current = Mathf.RoundToInt(this._time);
				if(current != mShownTime) {
					mShownTime = current;
					_lblTimer.SetText(mShownTime.ToString());
				}
			}
		}
	}
}
