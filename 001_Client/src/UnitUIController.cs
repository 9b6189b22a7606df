/*
 * Controls a unit's floating indicator: class, name, id text, role, health and bush marker. The
 * view is created from a pool the first time View is read. UpdatePosition projects an anchor
 * through the main camera to the screen and back into the UI camera's world space. The indicator
 * is visible only when SetShouldShow allows it and the anchor is on screen. Init must run before
 * the methods that use _localView. HideWindow hides the view and returns it to the pool.
 */
using UISystem;
using Visual;
using Shared;
using Shared.Battle;
using Client;
using UnityEngine;

/// <summary>
/// MVP архитектура. Контроллер для юнита
/// </summary>
public class UnitUIController : BaseWindowController
{
    public UnitUIController() : base(null, UISystem.Constants.WindowType.UnitUI)
    {
    }

    protected override UISystem.View View
    {
        get
        {
            if (_view == null)
            {
                // The view comes from the pool tied to the root UI panel's scene, and
                // OnDestroyView is subscribed once, when it is created.
                _view = WindowFactory.CreateWindowView(this, NotSingleton<GameObjectsPool>.InstanceForScene(
                    MonoSingleton<WindowsPool>.Instance.
                        RootUIPanel.scene));
                _view.OnObjectDestroy += OnDestroyView;
            }
            return _view;
        }
        set { _view = value; }
    }

    public override string GetPathToView()
    {
        return "Assets/_DATA/GUI/ingame/hero_indicators/UnitUI.prefab";
    }

    /// <summary>
    /// Обновляет положение Юнита
    /// </summary>
    public void UpdatePosition(Transform uiAnchor, Camera mainCamera, Camera uiCamera)
    {
        Vector3 screenPos = mainCamera.WorldToScreenPoint(uiAnchor.position);

        // A screen x of -5 is culled. A point exactly on 0 or Screen.width still counts as on
        // screen.
        shouldHideByCulling = screenPos.x > Screen.width ||
                              screenPos.x < 0 ||
                              screenPos.y > Screen.height ||
                              screenPos.y < 0;

        UpdateVisible();
        // A culled view is not moved, so it keeps its last position until it is back on screen.
        if (!shouldHideByCulling)
        {
            View.transform.position = uiCamera.ScreenToWorldPoint(screenPos);
        }
    }

    //Пересаживает нас в правильный канвас
    public  void SetRootView(UISystem.View root)
    {
        // Passing false keeps the view's local position, rotation and scale under the new parent.
        View.transform.SetParent(root.transform, false);
    }

    /// <summary>
    /// Инициализация экрана
    /// </summary>
    public void Init(Shared.Battle.UnitClassValue unitClassType, string heroName, string unitIdString)
    {
        // This is the only place _localView is set. SetupUnitRole, SetHpProgress, Visible,
        // SetShouldShow, UpdatePosition and SetInBushIndicatorVisible all use it.
        _localView = View as UnitUIView;
        _localView.Init(unitClassType, heroName, unitIdString); 
    }

    public void ShowDebugID(bool value)
    {
        // Casts View again, so this works even before Init.
        var screen = View as UnitUIView;
        screen.ShowID(value);
    }
    public void SetupUnitRole(Visual.UnitRole unitRole)
    {
        _localView.SetupUnitRole(unitRole);
    }

    /// <summary>
    /// Устанавливает положение прогресса здоровья юнита
    /// </summary>
    public void SetHpProgress(int currentHp, int maxHp)
    {
        _localView.SetHpProgress(currentHp, maxHp);
    }

    private bool shouldShow;
    private bool shouldHideByCulling;
    private GameObjectsPool pool;
    private UnitUIView _localView;

    public void SetShouldShow(bool show)
    {
        shouldShow = show;
        UpdateVisible();
    }

    public bool Visible
    {
        get { return _localView.Visible; }
        // Writes straight to the view, bypassing both flags; the next UpdateVisible overwrites it.
        set { _localView.Visible = value; }
    }

    private void UpdateVisible()
    {
        // With shouldShow true but the anchor off screen, the indicator is hidden.
        _localView.Visible = shouldShow && !shouldHideByCulling;
    }

    public void SetInBushIndicatorVisible(bool v)
    {
        _localView.SetInBushIndicatorVisible(v);
    }

    public override void HideWindow()
    {
        View.Hide();
        // The view is hidden and returned to the pool before OnWindowWillHide runs.
        GameObjectsPool.SafeDespawn(View.gameObject);
        OnWindowWillHide();
    }

    public void SetSortLevel(int sortLevel)
    {
        // The sibling index sets draw order, and later siblings draw on top.
        View.transform.SetSiblingIndex(sortLevel);
    }
}
