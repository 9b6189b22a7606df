/*
 * Shows and moves the on-screen stick: an underlay that can be placed and scaled, and a nub that
 * follows the touch within a radius. Init records the starting anchored positions and the maximum
 * nub offset, which ResetJoystickPosition, Show and SetTouchOffset rely on. Show and Hide set the
 * animator's Show and Hide bools and ignore repeated calls through _isShow.
 */
using UnityEngine;
using UnityEngine.UI;
using Utils;

namespace MobaUI
{
	public class JoystickUI : MonoBehaviour
	{
		[SerializeField]
		protected Image _nub;
		[SerializeField]
		protected Image _underlay;
        [SerializeField]
	    private Animator _animator;

		private bool _isShow;
        private const string SHOW_TRIGGER_KEY = "Show";
        private const string HIDE_TRIGGER_KEY = "Hide";

        private Vector2 _startPositionUnderlay;
		private Vector2 _startPositionNub;
		private RectTransform _rectTransformUnderlay;
		private RectTransform _rectTransformNub;
		/// <summary>
		/// Set by Init. SetTouchOffset limits the length of the nub's anchored position to this
		/// value.
		/// </summary>
		private int _nubMaxOffset;

		/// <summary>
		/// Cached on first use, so the cast runs only once.
		/// </summary>
		public RectTransform RectTransformUnderlay
		{
			get
			{
				if (_rectTransformUnderlay == null)
				{
					_rectTransformUnderlay = _underlay.transform as RectTransform;
				}
				return _rectTransformUnderlay;
			}
		}

		public RectTransform RectTransformNub
		{
			get
			{
				if (_rectTransformNub == null)
				{
					_rectTransformNub = _nub.transform as RectTransform;
				}
				return _rectTransformNub;
			}
		}

		public virtual void Init(int nubMaxOffset)
		{
			_nubMaxOffset = nubMaxOffset;
			_startPositionUnderlay = RectTransformUnderlay.anchoredPosition;
			_startPositionNub = RectTransformNub.anchoredPosition;
		}

		/// <summary>
		/// Keeps each image's RGB and replaces only its alpha.
		/// </summary>
		public virtual void SetJoystickTransparency(float alpha)
        {
            _nub.color = new Color(_nub.color.r, _nub.color.g, _nub.color.b, alpha);
            _underlay.color = new Color(_underlay.color.r, _underlay.color.g, _underlay.color.b, alpha);
        }

	    public void ResetJoystickPosition()
		{
			RectTransformUnderlay.anchoredPosition = _startPositionUnderlay;
			RectTransformNub.anchoredPosition = _startPositionNub;
		}

		public void SetJoystickPosition(Vector2 newPos)
        {          
            RectTransformUnderlay.position = new Vector3(newPos.x, newPos.y, 0);
        }

		public void SetJoystickScale(float scale)
		{
			RectTransformUnderlay.localScale = Vector3.one * scale;
		}

        private Vector2 _cachedNubOffset;

        /// <summary>
        /// Dividing by lossyScale and multiplying by localScale divides the offset by the parent's
        /// world scale. With a lossyScale of 2 and a localScale of 1, an offset of (100,0) becomes
        /// (50,0). The result is clamped, applied to the nub and returned.
        /// </summary>
        public virtual Vector2 SetTouchOffset(Vector2 nubOffset)
		{
            _cachedNubOffset.x = nubOffset.x / RectTransformUnderlay.lossyScale.x * RectTransformUnderlay.localScale.x;
		    _cachedNubOffset.y = nubOffset.y / RectTransformUnderlay.lossyScale.y * RectTransformUnderlay.localScale.y;
		
            var newPos = ClampVector(_cachedNubOffset, _nubMaxOffset);
		    RectTransformNub.anchoredPosition = newPos;

            return newPos;
		}

		/// <summary>
		/// Shortens a vector longer than maxRange to that length and keeps its direction. For
		/// example, (30,40) with maxRange 25 has length 50, so the factor is 0.5 and the result is
		/// (15,20). A length equal to maxRange gets factor 1.
		/// </summary>
		private Vector2 ClampVector(Vector2 source, float maxRange)
		{
			var srcMagnitude = source.magnitude;
			if(srcMagnitude < maxRange)
			{
				return source;
			}

			var factor = maxRange / srcMagnitude;
			return source * factor;
		}

	    /// <summary>
	    /// Only while hidden, puts the nub back at its start position before the show animation
	    /// begins.
	    /// </summary>
	    public void Show()
	    {
			if(!_isShow)
			{
				RectTransformNub.anchoredPosition = _startPositionNub;
                _animator.SetBool(HIDE_TRIGGER_KEY, false);
                _animator.SetBool(SHOW_TRIGGER_KEY, true);
	            _isShow = true;
			}
	    }
		public void Hide()
	    {
			if(_isShow)
			{
                _animator.SetBool(SHOW_TRIGGER_KEY, false);
	            _animator.SetBool(HIDE_TRIGGER_KEY, true);
	            _isShow = false;
			}
		}
	}
}
