/*
 * Shows a blended animation controller's animation keys in a dropdown and keeps the two in sync
 * both ways. Picking an entry plays that animation by its index, and the controller's change event
 * moves the dropdown to the entry with the same name. SetController must run before the dropdown
 * is used, because the selection handler calls the stored controller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Polygon {
    public class BlendedAnimationsWidget : MonoBehaviour
    {
        [SerializeField]
        private Dropdown _animationKeysDropdown;
        private BlendedAnimationController _blendedAnimationController;

        /// <summary>
        /// Fills the options in AnimationKeys order, so a dropdown index equals the position in
        /// that list, which is what PlayAnimationByIndex receives; it then selects the current
        /// animation and follows later changes.
        /// </summary>
        public void SetController(BlendedAnimationController blendedAnimationController)
        {
            _blendedAnimationController = blendedAnimationController;

            _animationKeysDropdown.options.Clear();
            _animationKeysDropdown.onValueChanged.AddListener(OnSelectAnimationKey);

            SetAnimationList(blendedAnimationController.AnimationKeys);
            SetAnimation(blendedAnimationController.CurrentAnimation);

            blendedAnimationController.OnAnimationChanged += SetAnimation;

        }

        private void OnSelectAnimationKey(int index)
        {
            _blendedAnimationController.PlayAnimationByIndex(index);
        }

        public void SetAnimationList(List<string> animationsList)
        {
            _animationKeysDropdown.options.Clear();

            for (int i = 0; i < animationsList.Count; i++)
            {
                _animationKeysDropdown.options.Add(new Dropdown.OptionData(animationsList[i]));
            }
        }

        /// <summary>
        /// Matches by option text, so a name not in the list leaves the dropdown unchanged. Setting
        /// value raises onValueChanged when the index differs.
        /// </summary>
        public void SetAnimation(string animation)
        {
            for (int i = 0; i < _animationKeysDropdown.options.Count; i++)
            {
                if (_animationKeysDropdown.options[i].text == animation)
                {
                    _animationKeysDropdown.value = i;
                    
                    _animationKeysDropdown.itemText.text = animation;
                    _animationKeysDropdown.captionText.text = animation;
                }
            }
        }

        /// <summary>
        /// The index must be within the options list, otherwise the indexer throws.
        /// </summary>
        public void setAnimationByIndex(int index)
        {
            _animationKeysDropdown.value = index;
            _animationKeysDropdown.captionText.text = _animationKeysDropdown.options[index].text;
        }

        /// <summary>
        /// Re-reads the current animation each time the widget is shown; before SetController there
        /// is no controller to read.
        /// </summary>
        void OnEnable()
        {
            if (_blendedAnimationController != null)
            {
                SetAnimation(_blendedAnimationController.CurrentAnimation);
            }
        }

        public void Clear()
        {
            _animationKeysDropdown.options.Clear();
            _animationKeysDropdown.captionText.text = string.Empty;
        }
    }
}
