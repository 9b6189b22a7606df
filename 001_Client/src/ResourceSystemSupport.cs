/*
 * Keeps one persistent debug panel whose button asks ResourceSystem to load all bundles and whose
 * text shows each frame whether all bundles, the "START" bundle ball, or none are available.
 */
using Client;
using UnityEngine;
using UnityEngine.UI;

public class ResourceSystemSupport : MonoBehaviour
{
  public Button Button;

  public Text Text;

  private void Start()
  {
    // A copy kept from an earlier scene makes the count exceed one, so this newer object destroys
    // its own GameObject without adding a listener.
    if (FindObjectsOfType<ResourceSystemSupport>().Length > 1)
    {
      Destroy(gameObject);
    }
    else
    {
      DontDestroyOnLoad(gameObject);
      Button.onClick.AddListener(onButtonClick);
    }
  }

  private void onButtonClick()
  {
    ResourceSystem.Instance.LoadAllBundles(null);
  }

  // Update is called once per frame
  private void Update()
  {
    var info = string.Empty;
    if (ResourceSystem.Instance.AreAllBundlesAvailable())
    {
      info = "ALL BUNDLES";
    }
    else if (ResourceSystem.Instance.IsBundleBallAvailable("START"))
    {
      info = "START";
    }
    else
    {
      info = "NO BUNDLES";
    }

    Text.text = info;
  }
}
