/*
 * Party matchmaking window view, holding the header, the friend scroll list, the party member
 * slots, the start and find-friend buttons, the tab panel and the online-count label. The host
 * flag fans out to the scroll list and to every slot. Init sets up the scroll list with the
 * controller's delegate, the data source and the invite callback. It also stores the party-member
 * callback used when slots are filled. Show and Hide pass on to the child views, and Show gives
 * each child its sibling index as its priority.
 */
using System;
using UnityEngine;
using TMPro;

namespace Client.UI
{
    public class GUIPartyMatchmakingScreenView : UISystem.View
    {
        public GUIHeaderView header;

        public GUIPartyMMFriendScrollView scroll;
        public GUIPartyMemberSlot[] partySlots;

        public UISystem.UIButtonView btnStartGame;
        public UISystem.UIButtonView btnFindFriend;

        public TabPanelView tabView;

        public TextMeshProUGUI lblOnlineCount;

        Action<long> _partyMemberCallback;

        bool _isPlayerHost;

        public bool IsPlayerHost
        {
            get
            {
                return _isPlayerHost;
            }

            set
            {
                _isPlayerHost = value;
               
                // The scroll list forwards the flag to its visible cells; the loop below covers
                // every party slot.
                scroll.IsPlayerHost = _isPlayerHost;

				for (byte i = 0; i < partySlots.Length; i++)
				{
					partySlots[i].IsPlayerHost = _isPlayerHost;
				}
            }
        }
			
        public void Init(UISystem.IScrollViewDelegate scrollViewDelegate, UISystem.IScrollViewDataSource dataSource, 
            Action<long> cellCallback, Action<long> partyMemberCallback)
        {
            scroll.Setup(scrollViewDelegate, dataSource, cellCallback);

            // Reapplies the current host flag after Setup, so the scroll list and slots match the
            // view even if the flag was set earlier.
            scroll.IsPlayerHost = IsPlayerHost;

			for (byte i = 0; i < partySlots.Length; i++)
			{
				partySlots[i].IsPlayerHost = IsPlayerHost;
			}

            _partyMemberCallback = partyMemberCallback;
        }

        public override void Show(int priority)
        {
            base.Show(priority);

			tabView.Show(tabView.transform.GetSiblingIndex());
            scroll.Show(scroll.transform.GetSiblingIndex());
            header.Show(header.transform.GetSiblingIndex());
        }

        public override void Hide()
        {
            scroll.Hide();
            header.Hide();
            tabView.Hide();

            base.Hide();
        }

        public void UpdateOnlineFriends(string text)
        {
            lblOnlineCount.SetText(text);
        }

        public void ReloadTable()
        {
            // Reloading is done by resetting the scroll list, which rereads the data source.
            scroll.Reset();
        }

        public void ClearTable()
        {
            scroll.Clear();
        }

        public void UpdateCellAtIndex(int index)
        {
            scroll.UpdateCellAtIndex(index);
        }

        public bool SetPartyMemberSlot(int slot, PartyMemberInfo info)
        {
            // Example: with 4 slots, an index of 4 or -1 returns false and leaves every slot
            // untouched.
            if (slot < 0 || slot >= partySlots.Length)
            {
                return false;
            }

            // The slot is reset before the new member info is applied.
            partySlots[slot].ResetSlot();
            partySlots[slot].UpdateSlot(info);
            // Hooks the party-member callback stored by Init to the slot's discard event.
            partySlots[slot].OnButtonDiscardClicked += _partyMemberCallback;

            return true;
        }

        public bool ClearPartyMemberSlot(int slot)
        {
            if (slot < 0 || slot >= partySlots.Length)
            {
                return false;
            }

            partySlots[slot].ResetSlot();

            return true;
        }

        public void ResetPartySlots()
        {
            for (int i = 0; i < partySlots.Length; i++)
            {
                partySlots[i].ResetSlot();
            }
        }
    }
}
