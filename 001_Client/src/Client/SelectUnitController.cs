/*
 * Keeps one button per controlled unit in a vertical layout, cloned from a hidden template, and
 * reports clicks on them as unit selections. UpdateControlledUnitSet brings the buttons in line
 * with a given id list: AddHero creates the missing ones and the ones no longer listed go back to
 * the pool. RefreshUnitClassType switches a button between its alive and dead states. While the
 * window is shown, Update is registered with the director's scheduler and rewrites the respawn
 * countdown on dead buttons. Only UpdateCurrentUnitId changes _selectedUnit and moves the enlarged
 * highlight, and ButtonClickEvent compares each click against that id before raising
 * UnitSelectedEvent.
 */
using Shared.Battle;
using static Shared.Battle.Common;
using Shared;
using UISystem;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Client
{
    public class SelectUnitController : BaseWindowController
    {
        /// <summary>
        /// Ids of the controlled units in the caller's order, and the index sent with
        /// UnitSelectedEvent is a position in this list. UpdateControlledUnitSet stores the
        /// caller's list object itself here, not a copy.
        /// </summary>
        private List<ID<IEntity>> _unitSet = new List<ID<IEntity>>();
        private List<UnitDescription> unitDescriptions;
        public IWorldView World;
        /// <summary>
        /// Buttons keyed by unit id. An id can be in _unitSet without an entry here when its unit
        /// description was not found.
        /// </summary>
        private Dictionary<ID<IEntity>, UISelectUnitButtonView> _buttons = new Dictionary<ID<IEntity>, UISelectUnitButtonView>();
        /// <summary>
        /// Reusable buffer that collects the keys first, so that _buttons is never changed while
        /// its Keys collection is being enumerated.
        /// </summary>
        private List<ID<IEntity>> unitsToDelete = new List<ID<IEntity>>();

        private ID<IEntity> _selectedUnit;
        private SelectUnitView _selectUnitView;

        public event Action<ID<IEntity>, int> UnitSelectedEvent;

        /// <summary>
        /// Casts the base View on first use and caches the result. If View is not a SelectUnitView,
        /// the result stays null and the cast is tried again on each access.
        /// </summary>
        private SelectUnitView SelectUnitView
        {
            get
            {
                if (_selectUnitView == null)
                    _selectUnitView = (View as SelectUnitView);
                return _selectUnitView;
            }
        }

        public SelectUnitController(UIData data, UISystem.Constants.WindowType type) : base(data, type)
        {
        }

        public void OnBattleExit()
        {
            Clear();
        }

        /// <summary>
        /// Sends every button object back to the pool and empties both the button map and the unit
        /// list, so the next UpdateControlledUnitSet builds all buttons again.
        /// </summary>
        public void Clear()
        {
            unitsToDelete.Clear();
            unitsToDelete.AddRange(_buttons.Keys);
            for (int i = 0; i < unitsToDelete.Count; i++)
            {
                GameObjectsPool.SafeDespawn(_buttons[unitsToDelete[i]].gameObject);
            }

            _buttons.Clear();
            _unitSet.Clear();
        }

        public override void OnWindowWillShow()
        {
            Director.Instance.Scheduler.ScheduleUpdate(Update, 0.5f);
            // The template only serves as the source for clones, so it stays hidden.
            SelectUnitView.TemplateButtonView.gameObject.SetActive(false);
        }

        public override void OnWindowWillHide()
        {
            if (Director.Exists)
            {
                Director.Instance.Scheduler.Unschedule(Update, false);
            }
        }

        private void Update()
        {
            if (World != null)
            {
                for (int i = 0; i < _unitSet.Count; i++)
                {

                    // A unit whose description was null never got a button, so it is skipped here.
                    if (_buttons.ContainsKey(_unitSet[i]) && _buttons[_unitSet[i]].IsDead)
                    {
                        Shared.Time result = default(Shared.Time);
                        World.RespawnTimes.RespawnTimeForUnit(_unitSet[i], out result);

                        // Remaining time is the unit's respawn moment minus the world's TickEnd,
                        // rounded up to whole seconds. For example, 3.2 seconds left shows "4" and
                        // 0.1 shows "1".
                        _buttons[_unitSet[i]].Text.text = (Mathf.CeilToInt((float)(result - World.TickEnd).Seconds)).ToString();
                    }
                }
            }
        }

        /// <summary>
        /// World must be set before this runs, because each id without a button is looked up
        /// through World.FindUnit and World.Descriptions.
        /// </summary>
        public void UpdateControlledUnitSet(List<ID<IEntity>> unitSet)
        {
            _unitSet = unitSet;

            if (SelectUnitView.TemplateButtonView == null)
            {
                Log.e($"SelectUnitPresenter.Init: TemplateButtonView == null");
                return;
            }

            if (SelectUnitView.VerticalLayout == null)
            {
                Log.e($"SelectUnitPresenter.Init: VerticalLayout == null");
                return;
            }

            // add new
            for (int i = 0; i < unitSet.Count; i++)
            {
                if (_buttons.ContainsKey(unitSet[i]))
                    continue;

                IUnit unit = World.FindUnit(unitSet[i]);

                UnitDescription unitDescription = World.Descriptions.GetUnitDescription(unit.DescriptionId);

                // A unit without a description gets no button, so Update and RefreshUnitClassType
                // pass over it.
                if (unitDescription != null)
                {
                    var imageSprite = ResourceSystem.Instance.LoadAsset<Sprite>(unitDescription.GetSkinData(UnitSkinDataKind.Icon116x116, 0));

                    AddHero(unitSet[i], imageSprite);
                }
            }

            unitsToDelete.Clear();
            // Any button whose id is absent from the new list is queued for removal.
            foreach (var key in _buttons.Keys)
            {
                if (!unitSet.Contains(key))
                    unitsToDelete.Add(key);
            }

            // remove old
            for (int i = 0; i < unitsToDelete.Count; i++)
            {
                GameObjectsPool.SafeDespawn(_buttons[unitsToDelete[i]].gameObject);
                _buttons.Remove(unitsToDelete[i]);
            }
        }

        public void AddHero(ID<IEntity> id, Sprite icon)
        {
            UISelectUnitButtonView view = GameObject.Instantiate(SelectUnitView.TemplateButtonView.gameObject).GetComponent<UISelectUnitButtonView>();
            view.transform.SetParent(SelectUnitView.VerticalLayout.transform);
            view.transform.localScale = Vector3.one;
            view.gameObject.SetActive(true);

            if (_buttons.ContainsKey(id))
            {
                Log.e($"SelectUnitPresenter.AddHero: _buttons contains key: {id}");
                return;
            }

            _buttons.Add(id, view);

            view.Init(id, icon, string.Empty);
            view.ButtonClickEvent += ButtonClickEvent;

            IUnit unit = World.FindUnit(id);
            // Applies the dead state and countdown at once, so a unit that is already dead when it
            // is added does not wait for the next class change.
            RefreshUnitClassType(id, unit.ClassType);
        }

        private void ButtonClickEvent(ID<IEntity> id)
        {
            // A click on the unit that is already selected raises nothing. IndexOf gives -1 when
            // the id is not in _unitSet.
            if (UnitSelectedEvent != null && _selectedUnit != id)
            {
                UnitSelectedEvent(id, _unitSet.IndexOf(id));
            }
        }

        public void RefreshUnitClassType(ID<IEntity> id, UnitClassValue classType)
        {
            // Both checks are required, because an id in _unitSet may have no button.
            if (_unitSet.Contains(id) && _buttons.ContainsKey(id))
            {
                // Dead units get a disabled button with the same countdown text that Update
                // computes. Alive units get an enabled button with its text cleared.
                if (classType.Matches(UnitClassMask.Dead, false))
                {
                    _buttons[id].SetDeadState();

                    Shared.Time result = default(Shared.Time);
                    World.RespawnTimes.RespawnTimeForUnit(id, out result);
                    _buttons[id].Text.text = (Mathf.CeilToInt((float)(result - World.TickEnd).Seconds)).ToString();
                }
                else
                {
                    _buttons[id].SetAliveState();
                }
            }
        }

        /// <summary>
        /// Returns the previous selection's button to normal size and enlarges the new one. The id
        /// is stored even when it has no button, and after that a click on it raises nothing.
        /// </summary>
        public void UpdateCurrentUnitId(ID<IEntity> id)
        {
            UISelectUnitButtonView currentSelectedUnit;
            if (_buttons.TryGetValue(_selectedUnit, out currentSelectedUnit))
            {
                currentSelectedUnit.SetNormalSize();
            }

            UISelectUnitButtonView targetSelectedUnit;
            if (_buttons.TryGetValue(id, out targetSelectedUnit))
            {
                targetSelectedUnit.SetSelectedSize();
            }

            _selectedUnit = id;
        }
    }
}
