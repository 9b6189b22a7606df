/*
 * Builds and drives the battle control buttons: the attack button, a fixed special button, and up
 * to three ability slots that are created on demand. It turns their input into events for a single
 * handler. Init must run first: it sizes the _buttons table from the JoystickButtonType enum,
 * fills the attack and special slots, and pre-spawns hidden click and cooldown effects under each
 * ability anchor from the scene's object pool. Buttons call back into the panel through
 * ButtonUsed, SetReadyToUseButton, SetButtonChanged and StartPressedAttackButton, and the panel
 * forwards each call to the handler given to SetHandler. The shared _readyToUseButton marks the
 * ability currently held ready to use; releasing over the cancel button, using a button, a
 * cooldown or an ability change can each clear it.
 */
using System;
using MobaUI;
using UnityEngine;
using Client.Battle;
using Utils;
using Client;

namespace Control
{
    /// <summary>
    /// Панель кнопок контроллера.
    /// </summary>
	public class JoystickButtonsPanel : MonoBehaviour, IJoystickButtonsMediator 
    {
        #region Элементы Inspector

        /// <summary>
        /// Reports hover, unhover and release through OnCancelUseEvent. SetReadyToUseButton shows
        /// it, and the cancel, use, cooldown and reset paths hide it.
        /// </summary>
        [SerializeField]
        private CancelUseButton _cancelUseButton;

        [SerializeField]
        private JoystickButton _attackButton;

        [SerializeField]
        private AbilityButton _healButton;

        /// <summary>
        /// Parents for the three ability slots BUTTON_1 to BUTTON_3. Slot buttons and their
        /// pre-spawned effects are placed under these.
        /// </summary>
        [SerializeField]
        private RectTransform _abilityButtonAnchor1;
        [SerializeField]
        private RectTransform _abilityButtonAnchor2;
        [SerializeField]
        private RectTransform _abilityButtonAnchor3;

        #endregion Элементы Inspector

        /// <summary>
        /// The ability button that has reported itself ready to use and is waiting to be used or
        /// cancelled. It is null when no button is in that state.
        /// </summary>
        private AbilityButton _readyToUseButton;
        private float _startPressedTime;
        /// <summary>
        /// Indexed by (int)JoystickButtonType, so the enum values must run from zero without gaps.
        /// The ability slots stay null until ChangeAbility fills them.
        /// </summary>
        private IJoystickButton[] _buttons;
        private IJoystickButtonsPanelEventHandler handler;
        private Camera camera;
        private Camera guiCamera;
        private GameObject abilty_1_clickFx;
        private GameObject abilty_2_clickFx;
        private GameObject abilty_3_clickFx;
        private GameObject abilty_1_cooldownFx;
        private GameObject abilty_2_cooldownFx;
        private GameObject abilty_3_cooldownFx;
        private GameObject attackClickFx;
        private const string PATH_TO_FX_UI_SPELLBUTTON_CAST = "Assets/_DATA/FX/UI/SpellButton_Cast.prefab";
        private const string PATH_TO_FX_UI_ATTACKBUTTON_CAST= "Assets/_DATA/FX/UI/AttackButton_Cast.prefab";
        private const string PATH_TO_FX_UI_COOLDOWN = "Assets/_DATA/FX/UI/Cooldown.prefab";

        /// <summary>
        /// Must run before any other member, because it subscribes to the cancel button and creates
        /// the button table and the effect objects. The special button is initialised with no
        /// effects and ability id 0.
        /// </summary>
        public void Init(Camera camera, Camera guiCamera)
        {
            this.camera = camera;
            this.guiCamera = guiCamera;
            _cancelUseButton.OnCancelUseEvent += OnCancelUseButton;
            _cancelUseButton.Init(guiCamera);

            // The length equals the number of enum values, so every type has a slot even if no
            // button is ever made for it.
            _buttons = new IJoystickButton[Enum.GetValues(typeof(JoystickButtonType)).Length];

            _buttons[(int)JoystickButtonType.ATTACK] = _attackButton;

            _healButton.Init(this, JoystickButtonType.SPECIAL, camera, guiCamera, null, null, 0);
            _buttons[(int)JoystickButtonType.SPECIAL] = _healButton;

            // Effects are spawned once here and kept for the panel's life. A rebuilt ability
            // button is handed the same objects again.
            var pool = global::Client.NotSingleton<GameObjectsPool>.InstanceForScene(gameObject.scene);
            abilty_1_clickFx = SpawnFX(pool, PATH_TO_FX_UI_SPELLBUTTON_CAST, _abilityButtonAnchor1);
            abilty_2_clickFx = SpawnFX(pool, PATH_TO_FX_UI_SPELLBUTTON_CAST, _abilityButtonAnchor2);
            abilty_3_clickFx = SpawnFX(pool, PATH_TO_FX_UI_SPELLBUTTON_CAST, _abilityButtonAnchor3);

            abilty_1_cooldownFx = SpawnFX(pool, PATH_TO_FX_UI_COOLDOWN, _abilityButtonAnchor1);
            abilty_2_cooldownFx = SpawnFX(pool, PATH_TO_FX_UI_COOLDOWN, _abilityButtonAnchor2);
            abilty_3_cooldownFx = SpawnFX(pool, PATH_TO_FX_UI_COOLDOWN, _abilityButtonAnchor3);

            attackClickFx = SpawnFX(pool, PATH_TO_FX_UI_ATTACKBUTTON_CAST, _attackButton.transform);
            // The attack button is initialised only after its click effect exists, because Init
            // receives that object.
            _attackButton.Init(this, JoystickButtonType.ATTACK, attackClickFx);
        }

        /// <summary>
        /// Takes an object from the pool, attaches it at the anchor's origin with no rotation, and
        /// deactivates it. It stays hidden until something turns it on.
        /// </summary>
        private GameObject SpawnFX(GameObjectsPool pool, string path, Transform anchor)
        {
            var fx = pool.Spawn(path);
            fx.transform.SetParent(anchor);
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            fx.SetActive(false);

            return fx;
        }

	    public void SetHandler(IJoystickButtonsPanelEventHandler handler)
	    {
	        this.handler = handler;		
	    }

	    /// <summary>
	    /// Chooses between the mini-joystick prefab and the plain ability button prefab.
	    /// </summary>
	    private string GetButtonPrefabPath(bool isMiniJoystick)
	    {
	        string path = string.Empty;

            if(isMiniJoystick)
            {
                path = "Assets/_DATA/GUI/controls/gui_button_ability_minijoystick/MiniJoystickAbilityButton.prefab";
            }
            else
            {
                path = "Assets/_DATA/GUI/controls/gui_button_ability_minijoystick/AbilityButton.prefab";
            }

            return path;
        }

        /// <summary>
        /// Returns the anchor for BUTTON_1 to BUTTON_3. Any other type is logged by the guard and
        /// yields null, so the default branch is reached only if the guard and the switch ever
        /// disagree.
        /// </summary>
        private RectTransform GetAnchorForAbilityButton(JoystickButtonType joystickButtonType)
        {
            if(joystickButtonType != JoystickButtonType.BUTTON_1 && joystickButtonType != JoystickButtonType.BUTTON_2
                && joystickButtonType != JoystickButtonType.BUTTON_3)
            {
                Log.e("JoystickButtonsPanel.GetAnchorForAbilityButton: cant get anchor for JoystickButtonType:  {0}. " +
                    "Anchors available only for types:  {1}, {2}, {3} ", joystickButtonType, JoystickButtonType.BUTTON_1.ToString(),
                    JoystickButtonType.BUTTON_2.ToString(), JoystickButtonType.BUTTON_3.ToString());
                return null;
            }

            switch(joystickButtonType)
            {
                case JoystickButtonType.BUTTON_1:
                    {
                        return _abilityButtonAnchor1;
                    }
                case JoystickButtonType.BUTTON_2:
                    {
                        return _abilityButtonAnchor2;
                    }
                case JoystickButtonType.BUTTON_3:
                    {
                        return _abilityButtonAnchor3;
                    }
                default:
                    {
                        Log.e("cant find anchor");
                        return null;
                    }
            }
        }

        /// <summary>
        /// Same mapping as GetAnchorForAbilityButton, but it returns the pre-spawned click effects.
        /// </summary>
        private GameObject GetClickFxForAbilityButton(JoystickButtonType joystickButtonType)
        {
            if (joystickButtonType != JoystickButtonType.BUTTON_1 && joystickButtonType != JoystickButtonType.BUTTON_2
                && joystickButtonType != JoystickButtonType.BUTTON_3)
            {
                Log.e("JoystickButtonsPanel.GetAnchorForAbilityButton: cant get anchor for JoystickButtonType:  {0}. " +
                    "Anchors available only for types:  {1}, {2}, {3} ", joystickButtonType, JoystickButtonType.BUTTON_1.ToString(),
                    JoystickButtonType.BUTTON_2.ToString(), JoystickButtonType.BUTTON_3.ToString());
                return null;
            }

            switch (joystickButtonType)
            {
                case JoystickButtonType.BUTTON_1:
                    {
                        return abilty_1_clickFx;
                    }
                case JoystickButtonType.BUTTON_2:
                    {
                        return abilty_2_clickFx;
                    }
                case JoystickButtonType.BUTTON_3:
                    {
                        return abilty_3_clickFx;
                    }
                default:
                    {
                        Log.e("cant find Fx");
                        return null;
                    }
            }
        }

        /// <summary>
        /// Same mapping again, but it returns the pre-spawned cooldown effects.
        /// </summary>
        private GameObject GetCooldownFxForAbilityButton(JoystickButtonType joystickButtonType)
        {
            if (joystickButtonType != JoystickButtonType.BUTTON_1 && joystickButtonType != JoystickButtonType.BUTTON_2
                && joystickButtonType != JoystickButtonType.BUTTON_3)
            {
                Log.e("JoystickButtonsPanel.GetAnchorForAbilityButton: cant get anchor for JoystickButtonType:  {0}. " +
                    "Anchors available only for types:  {1}, {2}, {3} ", joystickButtonType, JoystickButtonType.BUTTON_1.ToString(),
                    JoystickButtonType.BUTTON_2.ToString(), JoystickButtonType.BUTTON_3.ToString());
                return null;
            }

            switch (joystickButtonType)
            {
                case JoystickButtonType.BUTTON_1:
                    {
                        return abilty_1_cooldownFx;
                    }
                case JoystickButtonType.BUTTON_2:
                    {
                        return abilty_2_cooldownFx;
                    }
                case JoystickButtonType.BUTTON_3:
                    {
                        return abilty_3_cooldownFx;
                    }
                default:
                    {
                        Log.e("cant find Fx");
                        return null;
                    }
            }
        }


        /// <summary>
        /// Spawns the chosen prefab from the pool of the GUI camera's scene. It parents the button
        /// to the anchor at the anchor's world position with unit scale, then initialises it with
        /// this panel as its mediator.
        /// </summary>
        private AbilityButton InstantiateAbilityButton(bool isMiniJoystick, JoystickButtonType joystickButtonType, RectTransform anchor, Camera camera, Camera guiCamera, GameObject clickFx, GameObject coolDownFx, int abilityId)
        {
            string path = GetButtonPrefabPath(isMiniJoystick);
            var pool = global::Client.NotSingleton<GameObjectsPool>.InstanceForScene(guiCamera.gameObject.scene);
            var button = pool.SpawnAndReturnComponent<AbilityButton>(path, false);
            button.transform.SetParent(anchor);
            button.transform.position = anchor.position;
            button.transform.localScale = Vector3.one;
            button.Init(this, joystickButtonType, camera, guiCamera, clickFx, coolDownFx, abilityId);
            return button;
        }

        /// <summary>
        /// Acts only while an ability is held ready. Hover and unhover toggle whether the button
        /// may cancel, and release cancels the pending use.
        /// </summary>
        private void OnCancelUseButton(CancelUseButton.CancelUseButtonEvent cancelUseButtonEvent)
        {
            // With no ready button, the event is logged and dropped.
            if(_readyToUseButton == null)
            {
                Log.e("JoystickButtonsPanel.OnCancelUseButton: pressed buttonType is null with event: " + cancelUseButtonEvent);
                return;
            }

            switch (cancelUseButtonEvent)
            {
                case CancelUseButton.CancelUseButtonEvent.Hovered:
                    {
                        _readyToUseButton.SetCanCancel(true);
                        break;
                    }
                case CancelUseButton.CancelUseButtonEvent.Unhovered:
                    {
                        _readyToUseButton.SetCanCancel(false);
                        break;
                    }
                case CancelUseButton.CancelUseButtonEvent.MouseUp:
                    {
                        // The handler gets CancelPressed with the button's current direction and
                        // position before the button is reset.
                        handler.RaiseButtonEvent(JoystickButtonEventArgs.EventType.CancelPressed, _readyToUseButton.JoystickButtonType, 
                            _readyToUseButton.GetButtonDirection(), _readyToUseButton.GetButtonPosition());

                        // Hides the cancel button, resets the ability button, then forgets it so
                        // that later cancel events are ignored.
                        _cancelUseButton.Hide();
                        _readyToUseButton.CancelUse();
                        _readyToUseButton = null;

                        break;
                    }
                default:
                    {
                        // Any other event value throws.
                        throw new ArgumentOutOfRangeException("cancelUseButtonEvent", cancelUseButtonEvent, null);
                    }
            }
        }

        /// <summary>
        /// Returns the direction reported by the button in that slot. If the slot is empty, it
        /// returns 0 and logs an error.
        /// </summary>
        public float getCommandButtonDirection(JoystickButtonType buttonType)
        {
            if (_buttons[(int) buttonType] == null)
            {
                Log.e("JoystickButtonsPanel.getCommandButtonDirection: dont have joystick buttonType with name: " + buttonType);
                return 0;
            }

            return _buttons[(int) buttonType].GetButtonDirection();
        }

        /// <summary>
        /// Forwards to the slot's button. An empty slot is logged and skipped, so calling this for
        /// an ability that has not been created does nothing.
        /// </summary>
        public void disableAbilityButton(JoystickButtonType buttonType, string message)
        {
            if (_buttons[(int)buttonType] == null)
            {
                Log.e("JoystickButtonsPanel.disableAbilityButton: dont have joystick buttonType with name: " + buttonType);
                return;
            }

            _buttons[(int)buttonType].Disable(message);
        }

        /// <summary>
        /// Passes readiness and cooldown time to the button. If that same button was held ready,
        /// the handler gets CancelPressed, the cancel button is hidden and the reference is
        /// dropped.
        /// </summary>
        public void setCoolDownButton(JoystickButtonType buttonType, float readiness, float coolDownTime)
        {
            if (_buttons[(int)buttonType] == null)
            {
                Log.e("JoystickButtonsPanel.setCoolDownButton: dont have joystick buttonType with name: " + buttonType);
                return;
            }

            _buttons[(int)buttonType].SetCoolDown(readiness, coolDownTime);

            if (_readyToUseButton != null && _readyToUseButton.JoystickButtonType == buttonType)
            {
                handler.RaiseButtonEvent(JoystickButtonEventArgs.EventType.CancelPressed, _readyToUseButton.JoystickButtonType, 
                    _readyToUseButton.GetButtonDirection(), _readyToUseButton.GetButtonPosition());
                _cancelUseButton.Hide();
                _readyToUseButton = null;
            }
        }

        /// <summary>
        /// Forwards to the slot's button; an empty slot is logged and skipped.
        /// </summary>
        public void enableAbilityButton(JoystickButtonType buttonType)
        {
            if (_buttons[(int)buttonType] == null)
            {
                Log.e("JoystickButtonsPanel.enableAbilityButton: dont have joystick buttonType with name: " + buttonType);
                return;
            }

            _buttons[(int)buttonType].Enable();
        }

        /// <summary>
        /// Called by an ability button when it becomes ready to use. It shows the cancel button,
        /// remembers the button and records the current time.
        /// </summary>
        public void SetReadyToUseButton(AbilityButton button)
        {
            _cancelUseButton.Show();
            _readyToUseButton = button;
            _startPressedTime = Time.time;
		}

		/// <summary>
		/// Called by a button when it fires. Any held-ready ability, which may be this same button,
		/// is reset first so that no stale pending use remains. The handler then gets the tap type
		/// (ShortTap by default) with the firing button's direction and position.
		/// </summary>
		public void ButtonUsed(IJoystickButton button, JoystickButtonEventArgs.EventType tapType = JoystickButtonEventArgs.EventType.ShortTap)
        {
            if(_readyToUseButton != null)
            {
                _readyToUseButton.CancelUse();
                _readyToUseButton = null;
            }
            _cancelUseButton.Hide();

		    handler.RaiseButtonEvent(tapType, button.JoystickButtonType, button.GetButtonDirection(), button.GetButtonPosition());
        }

        /// <summary>
        /// A press raises Start. A release raises Cancel and then a ShortTap for ATTACK with zero
        /// direction and zero position.
        /// </summary>
        public void StartPressedAttackButton(bool isPressed)
        {
			// The time is recorded only while the attack button is not yet marked as pressed.
			if(!_attackButton.IsPressed)
			{
				_startPressedTime = Time.time;
			}
			if (isPressed)
			{
				handler.RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start));
			}
			else
			{
				handler.RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));

			    handler.RaiseButtonEvent(JoystickButtonEventArgs.EventType.ShortTap, JoystickButtonType.ATTACK, 0, Geom2d.Vector.Zero);
            }
        }

        /// <summary>
        /// Forwards a Changed event carrying the button's current direction and position.
        /// </summary>
        public void SetButtonChanged(IJoystickButton button)
        {
            handler.RaiseButtonEvent(JoystickButtonEventArgs.EventType.Changed, button.JoystickButtonType, button.GetButtonDirection(), button.GetButtonPosition());
        }

		/// <summary>
		/// While the attack button is held, Continue is raised once per frame, between the Start
		/// and Cancel sent by StartPressedAttackButton. The handler must already be set by then.
		/// </summary>
		void Update()
		{
			if(_attackButton.IsPressed)
			{
				handler.RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Continue));
			}
		}

        /// <summary>
        /// Creates, rebuilds or reuses the button in an ability slot, then sets its icon.
        /// </summary>
        public void ChangeAbility(JoystickButtonType joystickButtonType, bool isMiniJoystick, UInt16 joystickIconPrefabId1, int abilityId)
        {
            // Set when the slot's button is new, rebuilt or given a different ability. Only then
            // is a held-ready use on this slot cancelled.
            bool canUpdateFX = false;
            // For an empty slot, builds a new button with that slot's anchor and pre-spawned
            // effects.
            if (_buttons[(int)joystickButtonType] == null)
            {
                var anchor = GetAnchorForAbilityButton(joystickButtonType);
                var clickFx = GetClickFxForAbilityButton(joystickButtonType);
                var coolDownFx = GetCooldownFxForAbilityButton(joystickButtonType);
                var button = InstantiateAbilityButton(isMiniJoystick, joystickButtonType, anchor, camera, guiCamera, clickFx, coolDownFx, abilityId);
                _buttons[(int)joystickButtonType] = button;
                canUpdateFX = true;
            }
            else
            {
                // If the slot holds a button that is not an AbilityButton, it is left as it is and
                // only its icon is changed.
                var abilityButton = _buttons[(int) joystickButtonType] as AbilityButton;

                if(abilityButton != null)
                {
                    // Rebuilds the button when its kind (mini joystick or not) differs from the
                    // requested kind. The old object is destroyed and the cancel button is hidden
                    // first.
                    if((abilityButton is AbilityButtonMiniJoystick) != isMiniJoystick)
                    {
                        //recreate
                        _cancelUseButton.Hide();
                        GameObjectUtils.DestroyGameObject(abilityButton.gameObject);

                        var anchor = GetAnchorForAbilityButton(joystickButtonType);
                        var clickFx = GetClickFxForAbilityButton(joystickButtonType);
                        var coolDownFx = GetCooldownFxForAbilityButton(joystickButtonType);
                        var button = InstantiateAbilityButton(isMiniJoystick, joystickButtonType, anchor, camera, guiCamera, clickFx, coolDownFx, abilityId);
                        _buttons[(int)joystickButtonType] = button;
                        canUpdateFX = true;
                    }

                    // Compares against the old button's id even after a rebuild. For example, if
                    // BUTTON_2 holds a plain button with id 5, a call with isMiniJoystick false
                    // and abilityId 7 keeps the button but sets canUpdateFX, while a call with
                    // abilityId 5 leaves it unset.
                    if(abilityButton.AbilityId != abilityId)
                    {
                        canUpdateFX = true;
                    }
                }
            }

            // Only a held-ready use on the slot being changed is cancelled toward the handler.
            if(canUpdateFX && _readyToUseButton != null && _readyToUseButton.JoystickButtonType == joystickButtonType)
            {
                handler.RaiseButtonEvent(JoystickButtonEventArgs.EventType.CancelPressed, _readyToUseButton.JoystickButtonType,
                    _readyToUseButton.GetButtonDirection(), _readyToUseButton.GetButtonPosition());
                _readyToUseButton = null;
            }

            // This reads the slot after any rebuild, so the new button receives the icon.
            _buttons[(int)joystickButtonType].ChangeIcon(joystickIconPrefabId1);
        }

        /// <summary>
        /// Disables or enables the attack and cancel buttons, then every slot in the numeric range
        /// ATTACK to SPECIAL. Empty slots in that range are logged and skipped.
        /// </summary>
        public void DisableAllButtons(bool isDisable)
        {
            if (isDisable)
            {
                _attackButton.Disable(string.Empty);
                _cancelUseButton.Disable();
            }
            else
            {
                _attackButton.Enable();
                _cancelUseButton.Enable();
            }

            // The range includes the ATTACK slot, so the attack button is also reached through
            // disableAbilityButton or enableAbilityButton.
            for (var buttonType = JoystickButtonType.ATTACK; buttonType <= JoystickButtonType.SPECIAL; buttonType++)
            {
                if (isDisable)
                {
                    disableAbilityButton(buttonType, string.Empty);
                }
                else
                {
                    enableAbilityButton(buttonType);
                }
                
            }
        }

        /// <summary>
        /// Calls Clear on each slot from ATTACK to SPECIAL, then hides the cancel button. Each slot
        /// is used without a check, so every slot in that range must hold a button when this runs.
        /// </summary>
        public void ResetButtons()
        {
            for (var buttonType = JoystickButtonType.ATTACK; buttonType <= JoystickButtonType.SPECIAL; buttonType++)
            {
                _buttons[(int)buttonType].Clear();
            }

            _cancelUseButton.Hide();
        }

        /// <summary>
        /// This and the following per-slot calls forward straight to the button with no empty-slot
        /// check, so the slot must already be filled.
        /// </summary>
        public void SetButtonUnderStatus(JoystickButtonType buttonType) 
        {
            _buttons[(int)buttonType].SetUnderStatus();
        }

        public void ResetButtonUnderStatus(JoystickButtonType buttonType)
        {
            _buttons[(int)buttonType].ResetUnderStatus();
        }

        public void SetAfterCast(JoystickButtonType buttonType)
        {
            _buttons[(int)buttonType].AfterCast();
        }

        /// <summary>
        /// Resetting the after-cast state reuses the button's Clear.
        /// </summary>
        public void ResetAfterCast(JoystickButtonType buttonType)
        {
            _buttons[(int)buttonType].Clear();
        }

        public void SetEndBattle(JoystickButtonType buttonType)
        {
            _buttons[(int)buttonType].EndBattle();
        }
    }
}
