/*
 * Keeps, on a unit's object, serialized per-state animation records (key, state hash, layer, clip
 * length and timed events) and the listeners that receive Show and Hide events. Each Save method
 * compares the incoming array with the stored one. It replaces the stored array only when they
 * differ and returns whether it did, so a caller can tell if anything changed. AnimationController
 * reads the records: it matches them to animator state behaviours by FullPathHash and uses them to
 * jump straight into a state at a time offset.
 */
using System;
using Client;
using UnityEngine;

public class AnimationDataStorage : MonoBehaviour
{
    [Serializable]
    public struct StrongAnimationData
    {
        public string Key;
        public int FullPathHash;
        public string LayerName;
        public float Length;
        public EventData[] Events;

        /// <summary>
        /// All plain fields must match exactly and the Events counts must be equal. Every event in
        /// data must then equal some event here, so the order of events does not matter.
        /// </summary>
        public bool IsEqual(StrongAnimationData data)
        {
            if (data.Key != Key)
            {
                return false;
            }
            if (data.FullPathHash != FullPathHash)
            {
                return false;
            }
            if (data.LayerName != LayerName)
            {
                return false;
            }
            if (data.Length != Length)
            {
                return false;
            }
            // Returns false when exactly one side has a null Events array; both null counts as
            // equal.
            if ((Events == null) != (data.Events == null))
            {
                return false;
            }
            if (Events != null && data.Events != null)
            {
                if (Events.Length != data.Events.Length)
                {
                    return false;
                }
                for (int i = 0; i < data.Events.Length; i++)
                {
                    bool isAlive = false;
                    for (int j = 0; j < Events.Length; j++)
                    {
                        if (data.Events[i].IsEqual(Events[j]))
                        {
                            isAlive = true;
                            break;
                        }
                    }

                    if (!isAlive)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A fresh record whose FullPathHash of 0 is the marker IsEmpty checks; PlayStrong starts
        /// from it when searching by key.
        /// </summary>
        public static StrongAnimationData Empty
        {
            get
            {
                StrongAnimationData data = new StrongAnimationData();
                data.FullPathHash = 0;
                return data;
            }
        }

        public bool IsEmpty()
        {
            return FullPathHash == 0;
        }
    }

    [HideInInspector]
    public StrongAnimationData[] StrongAnimationDatas;
    [HideInInspector]
    public AnimationEventListenerComponent[] EventListeners;

    /// <summary>
    /// Reports a change when there was no array yet, when the counts differ, or when some stored
    /// record has no equal record in newData. The same set in a different order returns false and
    /// keeps the old array.
    /// </summary>
    public bool SaveStrongAnimationData(StrongAnimationData[] newData)
    {
        bool changed = false;
        if (StrongAnimationDatas == null || StrongAnimationDatas.Length != newData.Length)
        {
            changed = true;
        }
        else
        {
            for (int i = 0; i < StrongAnimationDatas.Length; i++)
            {
                bool isAlive = false;
                for (int j = 0; j < newData.Length; j++)
                {
                    if (StrongAnimationDatas[i].IsEqual(newData[j]))
                    {
                        isAlive = true;
                        break;
                    }
                }
                if (!isAlive)
                    changed = true;
            }
        }
        if (changed)
        {
            StrongAnimationDatas = newData;
        }
        return changed;
    }

    /// <summary>
    /// Same comparison as SaveStrongAnimationData, with listeners compared by == instead of
    /// IsEqual.
    /// </summary>
    public bool SaveEventListeners(AnimationEventListenerComponent[] listeners)
    {
        bool changed = false;
        if (EventListeners == null || EventListeners.Length != listeners.Length)
        {
            changed = true;
        }
        else
        {
            for (int i = 0; i < EventListeners.Length; i++)
            {
                bool isAlive = false;
                for (int j=0;j<listeners.Length;j++)
                {
                    if (EventListeners[i] == listeners[j])
                    {
                        isAlive = true;
                        break;
                    }
                }
                if (!isAlive)
                    changed = true;
            }
        }
        if (changed)
        {
            EventListeners = listeners;
        }
        return changed;
    }
}
