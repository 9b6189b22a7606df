/*
 * Creates window views for controllers from an object already under the root UI panel, from a
 * loaded asset, or from a pool. Either overload logs and returns null when it can't produce a
 * view.
 */
using Client;
using UnityEngine;

namespace UISystem
{
    public class WindowFactory
    {
        public static View CreateWindowView(BaseWindowController controller, GameObject rootUIPanel, Constants.WindowType type)
        {
            GameObject windowGO = null;

            // An existing direct child named after the type, e.g. "GUI_4_5_victory_screen", takes
            // precedence over the controller's view path.
            Transform viewTransform = rootUIPanel.transform.FindChild(type.ToString());
            // Loads from the path only when no child exists and a path is given. A missing child
            // with no path logs and returns null in the else branch.
            if(viewTransform == null && !string.IsNullOrEmpty(controller.GetPathToView()))
            {
                GameObject res = ResourceSystem.Instance.LoadAsset<GameObject>(controller.GetPathToView());
                if(res != null)
                {
                    windowGO = GameObject.Instantiate(res);
                }     
            }
            else
            {
                if(viewTransform == null)
                {
                    Log.e("Cant find window with type: " + type);
                    return null;
                }

                windowGO = viewTransform.gameObject;
            }            
           
            // Reached when the asset failed to load.
            if(windowGO == null)
            {
                Log.e("Can't find view with name " + type.ToString());
                return null;
            }
            
            // Parenting with worldPositionStays false keeps the object's local layout.
            windowGO.transform.SetParent(rootUIPanel.transform, false);

            // May be null when the object has no View component.
            var view = windowGO.GetComponent<View>();

            return view;
        }

        public static View CreateWindowView(BaseWindowController controller, GameObjectsPool pool)
        {
            View view = null;

            if(!string.IsNullOrEmpty(controller.GetPathToView()))
            {
                // An empty path skips spawning and falls through to the error log with a null
                // result.
                view = pool.SpawnAndReturnComponent<View>(controller.GetPathToView(), false);
            }
           
            if(view == null)
            {
                Log.e("Can't find view with path " + controller.GetPathToView());
            }

            return view;
        }
    }
}
