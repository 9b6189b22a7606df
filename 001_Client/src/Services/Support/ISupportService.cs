/*
 * Support chat: init, open, set visitor details, and a message event carrying an int.
 */
using System;
namespace Services.Support
{
    public interface ISupportService
    {
        event Action<int> MessageReceived;
        void Init();
        void OpenChat();
        void SetVisitorsInfo(string name, string email, string phoneNumber);
    }
}
