/*
 * Maps anchor types to transforms for one object. A serialized list of type-transform pairs is
 * copied into a dictionary in Awake, and GetAnchor and HasAnchor read only that dictionary.
 * AddAnchor and Clear edit just the list, so lookups see their changes only if they run before
 * Awake.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;

using Shared.Constants;


namespace Visual
{
	public class AnchorsManager : MonoBehaviour
	{
	    [Serializable]
		private struct AnchorPair
		{
		    public AnchorType Type;
		    public Transform Anchor;
		    
			public AnchorPair(AnchorType type, Transform anchor)
			{
			    Type = type;
			    Anchor = anchor;
			}
		}
		
		[SerializeField]
		List<AnchorPair> _anchorPairs;

		Dictionary<AnchorType, Transform> anchors;
		
		class AnchorTypeCmp : IEqualityComparer<AnchorType>
		{
		    /// <summary>
		    /// Equality uses the enum's == operator, and the hash is the enum's integer value.
		    /// </summary>
		    public bool Equals(AnchorType x, AnchorType y)
		    {
			    return x == y;	
		    }
		    
		    public int GetHashCode(AnchorType val)
		    {
		        return (int)val;
		    }
		}
		
		void Awake()
		{
			initAnchorsDictionary();
		}

		public Transform GetAnchor(AnchorType anchorType)
		{
			Transform trans;
			// A missing type, or a destroyed or null transform, is logged, and the object's own
			// transform is returned so the caller still gets a usable transform.
			if(!anchors.TryGetValue(anchorType, out trans) ||  trans == null)
			{
				Log.e("AnchorsManager.GetAnchor: object with name: " + name + " doesn't have anchor with type " + anchorType);
				return transform;
			}
			return trans;
		}
		
		public bool HasAnchor(AnchorType anchorType)
		{
			Transform trans = null;
			return anchors.TryGetValue(anchorType, out trans) && trans != null;
		}
		public void Clear()
		{
			if(_anchorPairs != null)
			{
				_anchorPairs.Clear();
			}
		}
		
		public void AddAnchor(AnchorType anchorType, Transform anchorTransform)
		{
			if(_anchorPairs == null)
			{
				_anchorPairs = new List<AnchorPair>();
			}
			_anchorPairs.Add(new AnchorPair(anchorType, anchorTransform));
		}
		
		void initAnchorsDictionary()
		{
			anchors = new Dictionary<AnchorType, Transform>(new AnchorTypeCmp());
			if(_anchorPairs == null)
			{
				Log.e("AnchorsManager.InitAnchorsDictionary: _anchorPairs == null");	
				return;
			}
			
			for(int i  = 0; i < _anchorPairs.Count; ++i)
			{
			    var anchorPair = _anchorPairs[i];
				// The first pair of each type is kept; a later duplicate is logged and skipped.
				if(anchors.ContainsKey(anchorPair.Type))
				{
					Log.e("AnchorsManager.InitAnchorsDictionary: object with name: " + name + 
						" have two anchors with type " + anchorPair.Type);
					continue;
				}
				anchors.Add(anchorPair.Type, anchorPair.Anchor);
			}
		}
	}
}
