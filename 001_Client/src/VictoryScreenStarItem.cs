/*
 * Shows one star as lit or unlit by leaving exactly one of its two child objects active.
 */
using UISystem;
using UnityEngine;

public class VictoryScreenStarItem : View
{
    [SerializeField]
    private GameObject _inActiveStar;
    [SerializeField]
    private GameObject _activeStar;

    public void SetStarActive(bool success)
    {
        // Each object is switched only when its state differs from the wanted one.
        if(_activeStar.activeSelf != success)
        {
            _activeStar.SetActive(success);
        }

        if(_inActiveStar.activeSelf == success)
        {
            _inActiveStar.SetActive(!success);
        }
    }

    /// <summary>
    /// Inspector context-menu entries for previewing both states in the editor.
    /// </summary>
    [ContextMenu("TestSuccess")]
    void TestSuccess()
    {
        SetStarActive(true);
    }

    [ContextMenu("TestFail")]
    void TestFail()
    {
        SetStarActive(false);
    }
}
