/*
 * Shows one pooled hero model inside a container and spins it when the user drags horizontally,
 * with a coasting spin after release. ShowModel cancels any pending load, spawns the model
 * asynchronously from the active scene's pool, clears the container, parents the model there and
 * then fires OnShowCallback. The drag handlers pass horizontal pointer deltas to
 * LobbyHeroBehaviour.Drag. Update keeps the spin going and slows it to zero over 0.4 seconds.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Client;
using UISystem;
using Client.UI;

public class GUIHeroOverviewPanel : View
{
  const float SLIDE_SPEED_FACTOR = 0.2f;
  const float SLIDE_FINISH_TIME = 0.4f;

  [SerializeField]
  UIDragAreaView _dragAreaView;
  [SerializeField]
  Transform _heroesContainer;
  [SerializeField]
  GameObject _heroOverviewObject;

  /// <summary>
  /// Starts as an empty lambda, so it can be invoked without a null check.
  /// </summary>
  public System.Action OnShowCallback = () => { };

  LobbyHeroBehaviour _currentHero;
  GameObjectsPool.SpawnAsyncOperation _currentHeroLoadOperation;

  Vector2 _prevDragPosition;
  float _distanceDrag;
  float _dragStartTime;

  float _rotateSpeed;
  float _rotateTime;

  public override void Show(int priority)
  {
    base.Show(priority);

    // With no drag area, no drag handlers are subscribed.
    if (_dragAreaView == null)
    {
      return;
    }

    _dragAreaView.BeginDragEvent += OnBeginDragHero;
    _dragAreaView.DragEvent += OnDragHero;
    _dragAreaView.EndDragEvent += OnEndDragEvent;
  }

  public override void Hide()
  {
    _dragAreaView.BeginDragEvent -= OnBeginDragHero;
    _dragAreaView.DragEvent -= OnDragHero;
    _dragAreaView.EndDragEvent -= OnEndDragEvent;

    HideModel();

    if (_heroOverviewObject != null)
    {
      _heroOverviewObject.SetActive(false);
    }

    base.Hide();
  }

  public void EnableDrag()
  {
    _dragAreaView.gameObject.SetActive(true);
  }

  public void DisableDrag()
  {
    _dragAreaView.gameObject.SetActive(false);
  }

  public IEnumerator ShowModel(string path)
  {
    if (_currentHeroLoadOperation != null)
    {
      // Cancels a load that is still running and returns any object it has already spawned to the
      // pool.
      _currentHeroLoadOperation.Cancel();

      if (_currentHeroLoadOperation.Object != null)
      {
        GameObjectsPool.SafeDespawn(_currentHeroLoadOperation.Object);
      }
    }

    _currentHeroLoadOperation = GameObjectsPool.InstanceForScene(SceneManager.GetActiveScene()).SpawnAsync(path);
    yield return _currentHeroLoadOperation;

    if (_heroesContainer.childCount > 0)
    {
      // Takes child 0 on every pass with the count fixed beforehand, so the container only ends up
      // empty if each despawn moves that child out of it.
      for (int c = _heroesContainer.childCount, i = 0; i < c; i++)
      {
        GameObjectsPool.SafeDespawn(_heroesContainer.GetChild(0).gameObject);
      }
    }

    if (!_heroOverviewObject.activeSelf)
    {
      _heroOverviewObject.SetActive(true);
    }

    _currentHero = _currentHeroLoadOperation.Object.GetComponent<LobbyHeroBehaviour>();
    // Clearing the operation keeps HideModel from cancelling or despawning a load that has already
    // finished.
    _currentHeroLoadOperation = null;

    // SetParent with false keeps the local values, and the model is then placed at the world
    // origin with no rotation.
    _currentHero.transform.SetParent(_heroesContainer, false);
    _currentHero.transform.position = Vector3.zero;
    _currentHero.transform.rotation = Quaternion.identity;
    _currentHero.ShowModel();

    OnShowCallback();
  }

  public void HideModel()
  {
    // Stops only coroutines started on this component.
    StopAllCoroutines();

    if (_currentHeroLoadOperation != null)
    {
      _currentHeroLoadOperation.Cancel();

      if (_currentHeroLoadOperation.Object != null)
      {
        GameObjectsPool.SafeDespawn(_currentHeroLoadOperation.Object);
      }
    }

    if (_currentHero != null)
    {
      _currentHero.HideModel();

      GameObjectsPool.SafeDespawn(_currentHero.gameObject);
    }
  }

  void OnBeginDragHero(PointerEventData pointerData)
  {
    if (_currentHero == null)
    {
      return;
    }

    _prevDragPosition = pointerData.position;
    _distanceDrag = 0;
    _dragStartTime = Time.time;
  }

  void OnDragHero(PointerEventData pointerData)
  {
    if (_currentHero == null)
    {
      return;
    }

    // The signed total of horizontal movement for the whole drag, used later to find the release
    // speed.
    _distanceDrag += pointerData.position.x - _prevDragPosition.x;

    _currentHero.Drag(pointerData.position.x - _prevDragPosition.x);
    _prevDragPosition = pointerData.position;
  }

  void OnEndDragEvent(PointerEventData pointerData)
  {
    if (_currentHero == null)
    {
      return;
    }

    // Average drag speed times 0.2. For example, 300 pixels in 0.5 seconds gives 600 × 0.2 = 120
    // per second.
    _rotateSpeed = (_distanceDrag / (Time.time - _dragStartTime)) * SLIDE_SPEED_FACTOR;
    _rotateTime = SLIDE_FINISH_TIME;
  }

  private void Update()
  {
    if (_rotateTime > 0)
    {
      // The factor _rotateTime / 0.4 falls from 1 to 0, so a speed of 120 turns about 120 per
      // second at first, about 60 halfway, and about 24 in total.
      _currentHero.Drag(_rotateSpeed * _rotateTime / SLIDE_FINISH_TIME * Time.deltaTime);
      _rotateTime -= Time.deltaTime;
    }
  }
}
