/*
 * Creates and tears down the party invitation popup on the root UI canvas. The static Show builds
 * a controller and shows the view: it disables window-pool input, spawns the prefab under the
 * canvas, and fills in the name and avatar. It then adds accept and reject listeners and moves the
 * popup to last sibling so it draws on top. Hide re-enables input, then hides and destroys the
 * view. Hide must follow ShowView, since _presenter is set only there.
 */
using UnityEngine;

namespace UISystem
{
    public class GUIPartyMatchmakingInvitationScreenController
    {
        private WindowsPool _windowsPool;
        private Canvas _canvas;
        private GUIPartyMatchmakingInvitationScreenView _presenter;

        private string _name;
        private string _avatarPath;
        private System.Action _acceptCallback;
        private System.Action _rejectCallback;

        public GUIPartyMatchmakingInvitationScreenController(string inviterName, string avatarPath,
            System.Action acceptCallback, System.Action rejectCallback)
        {
            _windowsPool = MonoSingleton<WindowsPool>.Instance;
            _canvas = _windowsPool.RootUIPanel.GetComponent<Canvas>();

            _name = inviterName;
            _avatarPath = avatarPath;
            // Null callbacks become no-ops, so the listeners below can call them without checks.
            _acceptCallback = (acceptCallback == null) ? () => { } : acceptCallback;
            _rejectCallback = (rejectCallback == null) ? () => { } : rejectCallback;
        }

        public static GUIPartyMatchmakingInvitationScreenController Show(string inviterName, string avatarPath,
            System.Action acceptCallback, System.Action rejectCallback)
        {
            var controller = new GUIPartyMatchmakingInvitationScreenController(inviterName, avatarPath, acceptCallback, rejectCallback);
            controller.ShowView();

            return controller;
        }

        private void ShowView()
        {
            // Input stays off while the popup is open; only Hide turns it back on.
            _windowsPool.SetInputEnabled(false);

            _presenter = CreateView(_canvas);
            _presenter.SetInviterName(_name);
            _presenter.SetInviterAvatarPath(_avatarPath);
            // Each listener runs the caller's callback and then locks both buttons, so the choice
            // takes one click until the popup is shown again.
            _presenter.AddAcceptListener(() =>
            {
                _acceptCallback();
                LockButtons();
            });
            _presenter.AddRejectListener(() =>
            {
                _rejectCallback();
                LockButtons();
            });

            _presenter.Show(0);
            // Moving it to last sibling makes it render above the canvas's other children.
            _presenter.transform.SetAsLastSibling();
        }

        private void LockButtons()
        {
            _presenter.LockButtons();
        }

        public void Hide()
        {
            _windowsPool.SetInputEnabled(true);

            _presenter.Hide();
            _presenter.DestroyView();
        }

        private GUIPartyMatchmakingInvitationScreenView CreateView(Canvas canvas)
        {
            var go = Client.NotSingleton<Client.GameObjectsPool>.InstanceForScene(canvas.gameObject.scene).
            Spawn("Assets/_DATA/GUI/windows/PartyMatchmakingInviteScreen/" + "PartyMatchmakingInviteScreen.prefab");
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // With worldPositionStays false, the zero local position and identity rotation set
            // above are kept relative to the canvas.
            go.transform.SetParent(canvas.transform, false);

            var goView = go.GetComponent<GUIPartyMatchmakingInvitationScreenView>();

            return goView;
        }
    }
}
