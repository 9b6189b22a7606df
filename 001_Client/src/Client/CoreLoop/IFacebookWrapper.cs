/*
 * Facebook integration surface. It covers initialization with a completion event, and login
 * prompts with optional accept and cancel callbacks. It also covers friend invites and requests,
 * sending saved data, and logout.
 */
using Facebook.Unity;
using Services.Statistic;
using Shared.Protocol;
using Shared.Protocol.Quests;
using System;
namespace Client.CoreLoop
{
    public interface IFacebookWrapper
    {
        event Action OnInit;
        void Init();
        void ShowLoginRequest(bool isFirstRequest, Action accessCallback = null, Action cancelCallback = null);
        void InviteFriends();
        bool HasSavedData();
        void SendSavedData();
        void SendRequestToFriends();
        void Logout();
    }
}
