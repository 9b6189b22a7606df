/*
 * A scheduled task that shows a party invitation received during play and reports the player's
 * answer to the meta server. The constructor converts the invite's server expiry to local time.
 * Start rejects at once if the invite has expired or the current core-loop state cannot show it,
 * and otherwise opens the invitation screen. Update rejects on expiry unless an accept request is
 * pending. Accepting sends PLAYER command 15 and, on success, switches to the party screen.
 * Declining, expiring or being unshowable sends PLAYER command 16.
 */
using System;

using UnityEngine;

using Shared;
using Client.UI;
using UISystem;
using Network;
using Shared.Protocol;
using Shared.BinarySerializer;
using Common.MetaGame;
using Shared.Meta;

using Client;
using Client.CoreLoop;


public class InBattleInvitationTask : SheduledTask
{
    const float mStartTimeout = 0.2f;
    Shared.Protocol.FriendGroupInviteData mInviteData;
    GUIPartyMatchmakingInvitationScreenController mViewCtrl;
    /// <summary>
    /// Expiry expressed on the local UTC clock, already corrected by the server time delta.
    /// </summary>
    DateTime mExpiredTime;

    float mStartTime;

    public InBattleInvitationTask(PlayerData playerData, Shared.Protocol.FriendGroupInviteData inviteData)
    {
        // For example, a server expiry of 12:01:00 with the server 60 s ahead (delta +60 s) gives
        // a local expiry of 12:00:00.
        mExpiredTime = UnixTime.UnixTimeToDateTime(inviteData.expiry) - playerData.serverTimeDelta.Get();
        mInviteData = inviteData;
        Locked = false;
    }

    /// <summary>
    /// True while the accept query is in flight, so Update neither expires nor rejects the invite
    /// mid-request.
    /// </summary>
    bool Locked { get; set; }

    public override void Start(CoreLoopStateMachine sm)
    {
        if(IsDone)
        {
            return;
        }

        // An unshowable or stale invite is rejected, not kept waiting.
        if(IsExpired() || !CanShow(sm.CurrentState))
        {
            Done(true);
            return; 
        }

        // Zero means the start time has not been set yet. It is set only once, because these
        // early-return paths skip base.Start and so leave IsStarted false.
        if(mStartTime == 0)
        {
            mStartTime = UnityEngine.Time.time + mStartTimeout;
        }

        if(UnityEngine.Time.time >= mStartTime)
        {
            return;
        }

        // OK goes to OnOk with the state machine captured for the later state switch; cancel goes
        // to OnCancel, which rejects.
        mViewCtrl = GUIPartyMatchmakingInvitationScreenController.Show(mInviteData.name, mInviteData.avatar, () => OnOk(sm), OnCancel);

        base.Start(sm);
    }

    /// <summary>
    /// Returns true only when every resource bundle is available and the current state implements
    /// IInBattleInvitationTaskHandler and agrees; any other case returns false.
    /// </summary>
    bool CanShow(IState<CoreLoopState> state)
    {
        if(ResourceSystem.Instance.AreAllBundlesAvailable())
        {
            var handler = state as IInBattleInvitationTaskHandler;
            
            if(handler != null)
            {
                return handler.CanShow();
            }
        }

        return false;
    }

    bool IsExpired()
    {
        return DateTime.UtcNow > mExpiredTime;
    }

    public override void Update()
    {
        if(IsDone)
        {
            return;
        }
        
        if(Locked)
        {
            return;
        }

        if(IsExpired())
        {
            Done(true);
        }
    }

    /// <summary>
    /// Clears Locked and marks the task done before hiding the view. With sendReject it sends
    /// PLAYER command 16 carrying the inviter's player id and registers no response listener.
    /// </summary>
    void Done(bool sendReject)
    {
        Locked = false;
        IsDone = true;

        HideView();

        if(sendReject)
        {
            NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.PLAYER, 16, 
                                                        new ObjectValueLong(mInviteData.playerId), null);
        }
    }

    void HideView()
    {
        if(mViewCtrl != null)
        {
            mViewCtrl.Hide();
            mViewCtrl = null;
        }
    }

    /// <summary>
    /// On failure the known group errors map to their own alerts and anything else gets the generic
    /// one; the alert's button calls Done(false), so no reject follows a failed accept.
    /// </summary>
    void OnOk(CoreLoopStateMachine sm)
    {
        Locked = true;

        NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.PLAYER, 15, 
                                                    new ObjectValueLong(mInviteData.playerId), null).ResponseHandler((msg) =>
        {
            if(!msg.IsOk)
            {
                switch(msg.ResponseState)
                {
                case Error.GROUP_NOT_FOUND:
                    ShowAlert(I2.Loc.ScriptLocalization.warnings.group_not_found_text, I2.Loc.ScriptLocalization.warnings.group_not_found_title);
                    break;

                case Error.GRUPP_DISSOLVED:
                    ShowAlert(I2.Loc.ScriptLocalization.warnings.group_was_dismissed_text, I2.Loc.ScriptLocalization.warnings.group_was_dismissed_title);
                    break;

                case Error.GROUP_IS_FULL:
                    ShowAlert(I2.Loc.ScriptLocalization.warnings.group_is_full_text, I2.Loc.ScriptLocalization.warnings.group_is_full_title);
                    break;

                default:
                    ShowAlert(I2.Loc.ScriptLocalization.errors.unknown_error_text, I2.Loc.ScriptLocalization.errors.unknown_error_title);
                    break;
                }

                return;
            }
            
            // The player joins as a member, not the owner, and lands on the party screen.
            var menuContext = new MainMenuContext();
            
            menuContext.activeScreen = ScreenType.Party;
            menuContext.isPlayerGroupOwner = false;
            menuContext.isPlayerInGroup = true;
            
            sm.SwitchStateWithParameters(CoreLoopState.MainMenu, menuContext);
            
            Done(false);
        });
    }

    void OnCancel()
    {
        Done(true);
    }

    /// <summary>
    /// Hides the invitation screen first so that only the blocking alert stays visible.
    /// </summary>
    void ShowAlert(string error, string title = "Error")
    {
        HideView();

        var alert = GUIAlertController.CreateErrorAlert(title, error, I2.Loc.ScriptLocalization.common.ok_button_text, () => Done(false));

        WindowsPool.Instance.ShowWindow(alert, UISystem.Constants.WindowsPriority.Blocker);
    }
}
