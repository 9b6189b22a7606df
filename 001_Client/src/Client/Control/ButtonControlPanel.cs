/*
 * Drives the battle's on-screen ability buttons. It receives touch callbacks from each TapJoystick
 * and turns them into attack-state or ability events for subscribers. It also exposes methods the
 * battle code uses to change icons, block and lock buttons, and show cooldowns. Init must run
 * first: it counts the buttons, spawns the pooled effects the FX helpers use, and registers this
 * panel with each button, using the array index as its id. Buttons, icon IDs and ability IDs share
 * that index, which the callbacks cast back to JoystickButtonType; cooldown slots and labels sit
 * one index lower because the attack button has none.
 */
using System;
using Client.Battle;
using Client.Control.Internal;
using Geom2d;
using UnityEngine;
using UnityEngine.UI;
using static Shared.Battle.Common;

namespace Client.Control
{
    public class ButtonControlPanel : MonoBehaviour, ITapJoystickHandler
    {
        [Header("Abilities")]
        [Tooltip("Order: attack, ability1, ability2, ability3, summoner power"), SerializeField] private TapJoystick[] _abilityButtons;
        /// <summary>
        /// One label per cooldown slot; ResetPanel clears as many labels as _cooldowns has entries,
        /// so at least four are needed.
        /// </summary>
        [Tooltip("Order: ability1, ability2, ability3, summoner power"), SerializeField] private Text[] _abilityCooldownLabels;

        /// <summary>
        /// -1 marks a slot with no ability yet, so the first ChangeAbility call for a slot always
        /// applies.
        /// </summary>
        private int[] _abilityIDs = new[] {  -1, -1, -1, -1, -1 };
        private ushort[] _iconIDs = new ushort[(int)JoystickButtonType._COUNT];
        /// <summary>
        /// Last timeLeft seen per cooldown slot; SetCooldown compares against it to detect when a
        /// cooldown starts and ends.
        /// </summary>
        private float[] _cooldowns = new float[4];
        private int _abilityButtonCount;
        /// <summary>
        /// -1 when no ability button is held; otherwise the index of the ability button being
        /// pressed or dragged, which ReorderSelectedButton reads.
        /// </summary>
        private int _selectedAbilityIndex;

        private GameObject _objClickFX;
        private GameObject[] _objCooldownFX;
        private GameObject _objAttackFX;

        /// <summary>
        /// Starts with an empty delegate so the handlers can invoke it without a null check when
        /// nobody has subscribed.
        /// </summary>
        private Action<JoystickButtonEventArgs> _abilityButtonEvent = delegate { };
        private Action<DefaultAttackButtonEventArgs> _attackButtonEvent = delegate { };

        /// <summary>
        /// Button left unlocked by the last LockButtons call; NONE after Init, UnlockButtons or
        /// ResetPanel.
        /// </summary>
        private JoystickButtonType _ignoredButtonType;

        public event Action<JoystickButtonEventArgs> AbilityButtonEvent
        {
            add { _abilityButtonEvent += value;  }
            remove { _abilityButtonEvent -= value; }
        }

        public event Action<DefaultAttackButtonEventArgs> AttackButtonEvent
        {
            add { _attackButtonEvent += value; }
            remove { _attackButtonEvent -= value; }
        }

        /// <summary>
        /// Cancel ends the touch. The attack subscriber gets Cancel, and ability subscribers get
        /// CancelPressed with a zero vector and zero power. Ability buttons 1 to 3 also clear the
        /// selection.
        /// </summary>
        void ITapJoystickHandler.OnCancel(int id)
        {
            var buttonType = (JoystickButtonType)id;
            ActiveButton = JoystickButtonType.NONE;
            switch (buttonType)
            {
                case JoystickButtonType.ATTACK:
                    _attackButtonEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));
                    break;
                case JoystickButtonType.SPECIAL:
                    _abilityButtonEvent(new JoystickButtonEventArgs(
                        JoystickButtonEventArgs.EventType.CancelPressed, buttonType, Vector.Zero, 0f));
                    break;
                case JoystickButtonType.BUTTON_1:
                case JoystickButtonType.BUTTON_2:
                case JoystickButtonType.BUTTON_3:
                    _abilityButtonEvent(new JoystickButtonEventArgs(
                        JoystickButtonEventArgs.EventType.CancelPressed, buttonType, Vector.Zero, 0f));
                    _selectedAbilityIndex = -1;
                    break;
            }
        }

        /// <summary>
        /// Only ability buttons 1 to 3 react to a long press, sending Changed with no direction;
        /// attack and SPECIAL ignore it.
        /// </summary>
        void ITapJoystickHandler.OnLongPress(int id)
        {
            var buttonType = (JoystickButtonType)id;
            switch (buttonType)
            {
                case JoystickButtonType.ATTACK:
                    break;
                case JoystickButtonType.SPECIAL:
                    break;
                case JoystickButtonType.BUTTON_1:
                case JoystickButtonType.BUTTON_2:
                case JoystickButtonType.BUTTON_3:
                    _abilityButtonEvent(new JoystickButtonEventArgs(JoystickButtonEventArgs.EventType.Changed, buttonType,
                        Vector.Zero, 0f));
                    break;
            }
        }

        /// <summary>
        /// Called while dragging; power and direction are passed on from the joystick unchanged.
        /// Inside the cancel zone, Changed becomes ChangedCanCancel so subscribers can see where
        /// the finger is. Attack only gets Continue, without direction.
        /// </summary>
        void ITapJoystickHandler.OnMove(int id, float power, Vector2 direction, bool cancelZone)
        {
            var buttonType = (JoystickButtonType)id;
            ActiveButton = buttonType;
            var eventType = JoystickButtonEventArgs.EventType.Changed;
            if (cancelZone)
            {
                eventType = JoystickButtonEventArgs.EventType.ChangedCanCancel;
            }
            switch (buttonType)
            {
                case JoystickButtonType.ATTACK:
                    _attackButtonEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Continue));
                    break;
                case JoystickButtonType.SPECIAL:
                    _abilityButtonEvent(new JoystickButtonEventArgs(eventType, buttonType, new Vector(direction.x, direction.y), power));
                    break;
                case JoystickButtonType.BUTTON_1:
                case JoystickButtonType.BUTTON_2:
                case JoystickButtonType.BUTTON_3:
                    _selectedAbilityIndex = id;
                    _abilityButtonEvent(new JoystickButtonEventArgs(eventType, buttonType, new Vector(direction.x, direction.y), power));
                    break;
            }
        }

        /// <summary>
        /// Press starts a touch. Attack plays its effect and sends Start. Ability buttons 1 to 3 do
        /// not notify subscribers yet; instead they select the button, play the click effect, bring
        /// it to the front and lock the other buttons.
        /// </summary>
        void ITapJoystickHandler.OnPress(int id)
        {
            var buttonType = (JoystickButtonType)id;
            ActiveButton = buttonType;
            switch (buttonType)
            {
                case JoystickButtonType.ATTACK:
                    PlayAttackFX(_abilityButtons[id].transform);
                    _attackButtonEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start));
                    break;
                case JoystickButtonType.SPECIAL:
                    _abilityButtonEvent(new JoystickButtonEventArgs(JoystickButtonEventArgs.EventType.Changed, buttonType,
                        Vector.Zero, 0f));
                    break;
                case JoystickButtonType.BUTTON_1:
                case JoystickButtonType.BUTTON_2:
                case JoystickButtonType.BUTTON_3:
                    _selectedAbilityIndex = id;
                    PlayCickFX(_abilityButtons[id].transform);
                    // SetAsLastSibling makes Unity UI draw this button above its siblings.
                    ReorderSelectedButton();
                    // ActiveButton was just set to this button, so it is the one LockButtons
                    // leaves unlocked.
                    LockButtons(ActiveButton);
                    break;
            }
        }

        /// <summary>
        /// Release after a drag sends LongTap with the final direction and power for the ability
        /// buttons; attack only gets Cancel.
        /// </summary>
        void ITapJoystickHandler.OnRelease(int id, float power, Vector2 direction)
        {
            var buttonType = (JoystickButtonType)id;
            ActiveButton = JoystickButtonType.NONE;
            switch (buttonType)
            {
                case JoystickButtonType.ATTACK:
                    _attackButtonEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));
                    break;
                case JoystickButtonType.SPECIAL:
                    _abilityButtonEvent(new JoystickButtonEventArgs(JoystickButtonEventArgs.EventType.LongTap, buttonType,
                        new Vector(direction.x, direction.y), power));
                    break;
                case JoystickButtonType.BUTTON_1:
                case JoystickButtonType.BUTTON_2:
                case JoystickButtonType.BUTTON_3:
                    _abilityButtonEvent(new JoystickButtonEventArgs(JoystickButtonEventArgs.EventType.LongTap, buttonType,
                        new Vector(direction.x, direction.y), power));
                    _selectedAbilityIndex = -1;
                    break;
            }
        }

        /// <summary>
        /// A quick tap sends ShortTap with zero direction and power; attack again only gets Cancel.
        /// </summary>
        void ITapJoystickHandler.OnTap(int id, Vector2 screenPos)
        {
            var buttonType = (JoystickButtonType)id;
            ActiveButton = JoystickButtonType.NONE;
            switch (buttonType)
            {
                case JoystickButtonType.ATTACK:
                    _attackButtonEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));
                    break;
                case JoystickButtonType.SPECIAL:
                    _abilityButtonEvent(new JoystickButtonEventArgs(JoystickButtonEventArgs.EventType.ShortTap, buttonType,
                        Vector.Zero, 0f));
                    break;
                case JoystickButtonType.BUTTON_1:
                case JoystickButtonType.BUTTON_2:
                case JoystickButtonType.BUTTON_3:
                    _abilityButtonEvent(new JoystickButtonEventArgs(JoystickButtonEventArgs.EventType.ShortTap, buttonType,
                        Vector.Zero, 0f));
                    _selectedAbilityIndex = -1;
                    break;
            }
        }

        /// <summary>
        /// Button currently being touched, or NONE between touches: set on press and move, cleared
        /// on cancel, release and tap.
        /// </summary>
        public JoystickButtonType ActiveButton { get; private set; }

        public void Init()
        {
            ActiveButton = JoystickButtonType.NONE;
            _ignoredButtonType = JoystickButtonType.NONE;
            _abilityButtonCount = _abilityButtons.Length;
            _selectedAbilityIndex = -1;
            LoadFXes();

            for (int i = 0; i < _abilityButtonCount; i++)
            {
                _abilityButtons[i].Init(this, i, null);
            }

            for (int i = 0; i < _abilityCooldownLabels.Length; i++)
            {
                _abilityCooldownLabels[i].text = string.Empty;
            }
        }

        /// <summary>
        /// Blocked is a single state flag added to or removed from the button; the Disabled and
        /// Locked flags that other methods manage are left alone.
        /// </summary>
        public void BlockButton(JoystickButtonType type)
        {
             _abilityButtons[(int) type].AddState(JoystickState.Blocked);
        }

        public void UnblockButton(JoystickButtonType type)
        {
            _abilityButtons[(int) type].RemoveState(JoystickState.Blocked);
        }

        /// <summary>
        /// Does nothing when the slot already holds abilityID. Otherwise the icon sprite is
        /// reloaded only when iconID differs from the stored one, and UseJoystick is updated even
        /// when the icon stays the same.
        /// </summary>
        public void ChangeAbility(JoystickButtonType type, bool useJoystick, ushort iconID, int abilityID )
        {
            var index = (int) type;
            if (_abilityIDs[index] != abilityID)
            {
                if (_iconIDs[index] != iconID)
                {
                    var icon = LoadSpriteForIconID(iconID);
                    _abilityButtons[index].Icon = icon;
                    _iconIDs[index] = iconID;
                }

                _abilityButtons[index].UseJoystick = useJoystick;
                _abilityIDs[index] = abilityID;
            }
        }

        /// <summary>
        /// Meant to be called repeatedly with the remaining time. The button uses index, while its
        /// label and stored time use index - 1, so attack returns first. Example: with a previous
        /// value of 0, timeLeft 3.2 adds Disabled and shows "4" (ceiling); 1.5 then shows "2"; 0
        /// after 1.5 removes Disabled, clears the label and plays the cooldown effect on the
        /// button.
        /// </summary>
        public void SetCooldown(JoystickButtonType type, float totalCooldownTime, float timeLeft)
        {
            if (type == JoystickButtonType.ATTACK)
            {
                return;
            }

            var index = (int)type;
            var prevIndex = index - 1;
            var prevValue = _cooldowns[prevIndex];
            if (timeLeft > 0f)
            {
                if (prevValue > 0f)
                {
                    _abilityCooldownLabels[prevIndex].text = Mathf.CeilToInt(timeLeft).ToString();
                }
                else
                {
                    _abilityButtons[index].AddState(JoystickState.Disabled);
                    _abilityCooldownLabels[prevIndex].text = Mathf.CeilToInt(timeLeft).ToString();
                }
            }
            else if (prevValue > 0f)
            {
                _abilityButtons[index].RemoveState(JoystickState.Disabled);
                _abilityCooldownLabels[prevIndex].text = string.Empty;
                PlayCooldownFX(_abilityButtons[index].transform);
            }

            // Stored after the checks so the next call compares against this call's value.
            _cooldowns[prevIndex] = timeLeft;
        }

        public void ApplyButtonState(JoystickButtonType type, JoystickState state)
        {
            _abilityButtons[(int) type].AddState(state);
        }

        public void RemoveButtonState(JoystickButtonType type, JoystickState state)
        {
            _abilityButtons[(int) type].RemoveState(state);
        }

        /// <summary>
        /// Adds Locked to every button from ATTACK to BUTTON_3 except ignoredType. Passing the same
        /// non-NONE ignoredType again returns early, so states are not added a second time; passing
        /// NONE always runs the loop.
        /// </summary>
        public void LockButtons(JoystickButtonType ignoredType)
        {
            if (ignoredType != JoystickButtonType.NONE && ignoredType == _ignoredButtonType)
            {
                return;
            }

            _ignoredButtonType = ignoredType;
            for (var type = JoystickButtonType.ATTACK; type <= JoystickButtonType.BUTTON_3; type++)
            {
                if (type == _ignoredButtonType)
                {
                    continue;
                }
                _abilityButtons[(int)type].AddState(JoystickState.Locked);
            }
        }

        /// <summary>
        /// Clears Locked on the same range that LockButtons covers and forgets the ignored button.
        /// </summary>
        public void UnlockButtons()
        {
            _ignoredButtonType = JoystickButtonType.NONE;
            for (var type = JoystickButtonType.ATTACK; type <= JoystickButtonType.BUTTON_3; type++)
            {
                _abilityButtons[(int)type].RemoveState(JoystickState.Locked);
            }
        }

        /// <summary>
        /// Resets each button, clears the cooldown values and labels, and drops touch tracking.
        /// Icons and ability IDs are kept, so a later ChangeAbility with the same ID is skipped.
        /// </summary>
        public void ResetPanel()
        {
            for (int i = 0; i < _abilityButtonCount; i++)
            {
                _abilityButtons[i].ResetJoystick();
            }
            for (int i = 0; i < _cooldowns.Length; i++)
            {
                _cooldowns[i] = 0f;
                _abilityCooldownLabels[i].text = string.Empty;
            }
            ActiveButton = JoystickButtonType.NONE;
            _ignoredButtonType = JoystickButtonType.NONE;
        }

        /// <summary>
        /// Spawns one cooldown effect per button so several can play at once, plus one click effect
        /// and one attack effect, all hidden and parented to this panel.
        /// </summary>
        private void LoadFXes()
        {
            var pool = GameObjectsPool.InstanceForScene(gameObject.scene);
            _objCooldownFX = new GameObject[_abilityButtonCount];
            for (int i = 0; i < _abilityButtonCount; i++)
            {
                _objCooldownFX[i] = SpawnFX(pool, "Assets/_DATA/FX/UI/Cooldown.prefab", transform);
            }
            _objClickFX = SpawnFX(pool, "Assets/_DATA/FX/UI/SpellButton_Cast.prefab", transform);
            _objAttackFX = SpawnFX(pool, "Assets/_DATA/FX/UI/AttackButton_Cast.prefab", transform);
        }

        /// <summary>
        /// Parents the pooled object to anchor with zero local offset and rotation, and hides it
        /// until a Play method shows it.
        /// </summary>
        private GameObject SpawnFX(GameObjectsPool pool, string path, Transform anchor)
        {
            var obj = pool.Spawn(path);
            obj.transform.SetParent(anchor);
            obj.transform.localPosition = Vector3.zero;
            obj.transform.localRotation = Quaternion.identity;
            obj.SetActive(false);
            return obj;
        }

        /// <summary>
        /// Returns every effect spawned by LoadFXes to the same scene pool and drops the
        /// references.
        /// </summary>
        private void UnloadFXes()
        {
            var pool = GameObjectsPool.InstanceForScene(gameObject.scene);
            for (int i = 0; i < _abilityButtonCount; i++)
            {
                pool.Despawn(_objCooldownFX[i]);
            }
            pool.Despawn(_objClickFX);
            pool.Despawn(_objAttackFX);
            _objCooldownFX = null;
            _objClickFX = null;
            _objAttackFX = null;
        }

        /// <summary>
        /// Logs and returns null when the icon ID has no resource path; ChangeAbility then assigns
        /// that null as the button icon.
        /// </summary>
        private Sprite LoadSpriteForIconID(ushort iconID)
        {
            Sprite sprite = null;
            var spritePath = ResourcesHelper.GetGuiResource(iconID);
            if (!string.IsNullOrEmpty(spritePath))
            {
                sprite = ResourceSystem.Instance.LoadAsset<Sprite>(spritePath);
            }
            else
            {
                Log.e("Empty path to icon with ID {0}", new object[] { iconID });
            }
            return sprite;
        }

        /// <summary>
        /// Requires _selectedAbilityIndex to be a valid button index, which OnPress sets just
        /// before the call.
        /// </summary>
        private void ReorderSelectedButton()
        {
            _abilityButtons[_selectedAbilityIndex].transform.SetAsLastSibling();
        }

        /// <summary>
        /// Switching the object off first means a repeat click enables it again, so Unity reruns
        /// its OnEnable. The effect is a child of the panel, so copying the button's localPosition
        /// lines it up when the button shares that parent.
        /// </summary>
        private void PlayCickFX(Transform targetTr)
        {
            if (_objClickFX.activeSelf)
            {
                _objClickFX.SetActive(false);
            }
            _objClickFX.transform.localPosition = targetTr.localPosition;
            _objClickFX.SetActive(true);
        }

        /// <summary>
        /// Uses the first hidden cooldown effect and restarts slot 0 if all of them are showing.
        /// Example with three effects where 0 and 1 are active: effect 2 is moved to the button and
        /// shown.
        /// </summary>
        private void PlayCooldownFX(Transform targetTr)
        {
            GameObject obj = null;
            for (int i = 0; i < _abilityButtonCount; i++)
            {
                if (!_objCooldownFX[i].activeSelf)
                {
                    obj = _objCooldownFX[i];
                    break;
                }
            }
            if (obj == null)
            {
                obj = _objCooldownFX[0];
            }
            if (obj.activeSelf)
            {
                obj.SetActive(false);
            }
            obj.transform.localPosition = targetTr.localPosition;
            obj.SetActive(true);
        }

        /// <summary>
        /// Same restart and positioning as PlayCickFX, using the attack effect.
        /// </summary>
        private void PlayAttackFX(Transform targetTr)
        {
            if (_objAttackFX.activeSelf)
            {
                _objAttackFX.SetActive(false);
            }
            _objAttackFX.transform.localPosition = targetTr.localPosition;
            _objAttackFX.SetActive(true);
        }
    }  
}
