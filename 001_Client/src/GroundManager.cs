/*
 * Switches the visible ground between child objects of this object and additively loaded battle
 * scenes. Awake records every child and leaves active only the one named by the default terrain
 * name. ChangeGround unloads any scene it loaded before and reactivates the camera it had hidden.
 * It then deactivates the current child, starts an async scene load when the name is a scene key,
 * and activates the child whose name matches. Update waits for that load to finish, hides the
 * object named "Main Camera" and keeps it so the next switch can restore it.
 */
using System.Collections.Generic;
using Client;
using UnityEngine;

public class GroundManager : MonoBehaviour
{
    private GameObject CurrentGround;
    [SerializeField]
    private string _defaultTerrainName;
    
    private List<GameObject> _grounds;
    private string _currentAdditiveScene;
    /// <summary>
    /// Keys are the names offered to callers, and values are scene asset paths passed to the
    /// resource system.
    /// </summary>
    private Dictionary<string, string> _sceneGround;
    AsyncOperation loadAsync = null;
    private GameObject _hiddenMainCamera;
    public GroundManager()
    {
        _defaultTerrainName = "Default";
        _grounds = new List<GameObject>();
        _currentAdditiveScene = string.Empty;
        _sceneGround = new Dictionary<string, string>
        {
            {"3x3", "Assets/Scenes/BattleScene_3x3.unity"},
            {"PVE_2", "Assets/Scenes/BattleScene_PVE_1.unity"},
            {"PVE_1", "Assets/Scenes/BattleScene_PVE_2.unity"},
        };
    }

    private void Awake()
    {
        foreach(Transform child in this.transform)
        {
            GameObject go = child.gameObject;
            // Only a child named exactly like the default terrain name starts active; with no such
            // child, CurrentGround stays null until ChangeGround finds one.
            if (go.name == _defaultTerrainName)
            {
                go.SetActive(true);
                CurrentGround = go;
            }
            else
            {
                go.SetActive(false);
            }
            _grounds.Add(go);
        }
    }

    public List<string> GetGroundsList()
    {
        var toReturn = new List<string>();

        int i;
        for (i = 0; i < _grounds.Count; i++)
        {
            if (_grounds[i] == null) continue;
            toReturn.Add(_grounds[i].name);
        }

        // Scene keys are appended after the child names, so a name used by both a child and a
        // scene appears twice.
        foreach (KeyValuePair<string, string> scene in _sceneGround) toReturn.Add(scene.Key);
        return toReturn;
    }

    public void ChangeGround(string groundName)
    {
        if (!string.IsNullOrEmpty(_currentAdditiveScene))
        {
            ResourceSystem.Instance.UnloadLevel(_currentAdditiveScene);
            _currentAdditiveScene = string.Empty;
            if (_hiddenMainCamera != null)
            {
                _hiddenMainCamera.SetActive(true);
                _hiddenMainCamera = null;
            }
        }

        if (CurrentGround != null)
        {
            CurrentGround.SetActive(false);
            CurrentGround = null;
        }
        
        // A name can match both a scene key and a child; then the scene is loaded and the child is
        // also shown.
        if (_sceneGround.ContainsKey(groundName))
        {
             loadAsync = ResourceSystem.Instance.LoadLevelAsync(_sceneGround[groundName], true);
             _currentAdditiveScene = _sceneGround[groundName];
        }

        for (int i = 0; i < _grounds.Count; i++)
        {
            if (_grounds[i] == null) continue;
            if (_grounds[i].name == groundName)
            {
                _grounds[i].SetActive(true);
                CurrentGround = _grounds[i];
            }
            else
            {
                _grounds[i].SetActive(false);
            }
        }

        
    }

    void Update()
    {
        // This runs once per load, because loadAsync is cleared afterwards, so a camera found on
        // later frames is not hidden.
        if (loadAsync != null && loadAsync.isDone)
        {
            var camObject = GameObject.Find("Main Camera");
            if (camObject != null)
            {
                camObject.SetActive(false);
                _hiddenMainCamera = camObject;
            }
            loadAsync = null;
        }
    }
}
