/*
 * Keeps a doubly linked list inside a growable array and addresses elements by integer ids. An id
 * stays valid from insertion until removal. Removed slots go on a free-id stack and are reused
 * last-in first-out, which lets MoveAfter give an element back its own id. The value -1 stands for
 * "no element" in links, Head and Tail.
 */
using System.Collections.Generic;

public class IndexedList< TData> where TData : class
{
    class Element
    {
        public int nPrevious;
        public int nNext;
        public TData data;
        /// <summary>
        /// True only while the slot is linked into the list; free slots are false.
        /// </summary>
        public bool bInitialized;

        public Element(TData data)
        {
            nPrevious = -1;
            nNext = -1;
            this.data = data;
            bInitialized = false;
        }
    }

    private List<Element> vList = new List<Element>();
    /// <summary>
    /// Stack of released slot ids, reused before the array grows.
    /// </summary>
    private List<int> vFreeIds = new List<int>();
    private int mCount;

    private int nHead;
    private int nTail;

    public IndexedList()
    {
        Clear();
    }

    public void Clear()
    {
        mCount = 0;

        nHead = -1;
        nTail = -1;

        vList.Clear();
        vFreeIds.Clear();
    }

    public int AddFirst(TData data)
    {
        return AddAfter(data, -1);
    }

    public int AddLast(TData data)
    {
        return AddAfter(data, nTail);
    }

    /// <summary>
    /// Inserts after the given id, or at the head when nPreviousId is -1, and returns the new
    /// element's id. The previous id must refer to a live element.
    /// </summary>
    public int AddAfter(TData data, int nPreviousId)
    {
        mCount++;

        int nElementId;
        Element newElement;

        if (vFreeIds.Count > 0)
        {
            nElementId = vFreeIds[vFreeIds.Count - 1];
            vFreeIds.RemoveAt(vFreeIds.Count - 1);

            newElement = vList[nElementId];
            newElement.data = data;
            newElement.nPrevious = -1;
            newElement.nNext = -1;
        }
        else
        {
            nElementId = vList.Count;

            newElement = new Element(data);
            vList.Add(newElement);
        }

        DBG.Diagnostics.Assert(!newElement.bInitialized);

        // Inserting at the head also fixes the tail when the list was empty. AddLast on an empty
        // list passes -1 for the tail and ends up here.
        if (nPreviousId == -1)
        {
            if (nHead != -1)
            {
                vList[nHead].nPrevious = nElementId;
            }

            newElement.nNext = nHead;
            newElement.nPrevious = -1;
            newElement.bInitialized = true;

            nHead = nElementId;

            if (nHead != -1 && nTail == -1)
            {
                nTail = nHead;
            }
        }
        else
        {
            newElement.nPrevious = nPreviousId;
            newElement.nNext = vList[nPreviousId].nNext;
            newElement.bInitialized = true;

            vList[newElement.nPrevious].nNext = nElementId;

            if (newElement.nNext != -1)
            {
                vList[newElement.nNext].nPrevious = nElementId;
            }

            // Appending after the current tail makes the new element the tail.
            if (nTail == nPreviousId)
            {
                nTail = nElementId;
            }
        }

        return nElementId;
    }

    /// <summary>
    /// Unlinks the element, patching head and tail as needed. For example, removing id 1 from 0→1→2
    /// links 0 to 2 and pushes 1 on the free stack.
    /// </summary>
    public void Remove(int nElementId)
    {
        Element element = vList[nElementId];
        DBG.Diagnostics.Assert(element.bInitialized);

        if (nHead == nElementId)
        {
            nHead = element.nNext;
        }
        else
        {
            vList[element.nPrevious].nNext = element.nNext;
        }

        if (nTail == nElementId)
        {
            nTail = element.nPrevious;
        }
        else
        {
            vList[element.nNext].nPrevious = element.nPrevious;
        }

        element.nNext = -1;
        element.nPrevious = -1;
        element.bInitialized = false;

        vFreeIds.Add(nElementId);
        mCount--;
    }

    public bool MoveAfter(int nElement, int nAfterThis)
    {
        // Returns false when there is nothing to move: the targets are the same, or the element
        // already follows nAfterThis. This also covers the head when nAfterThis is -1.
        if (nElement == nAfterThis || nAfterThis == vList[nElement].nPrevious)
            return false;

        Element element = vList[nElement];
        DBG.Diagnostics.Assert(element.bInitialized);
        DBG.Diagnostics.Assert(nAfterThis == -1 || vList[nAfterThis].bInitialized);

        Remove(nElement);
        // Remove has just pushed this id on the free stack, so AddAfter pops it again and the
        // element keeps its id.
        int result = AddAfter(element.data, nAfterThis);
        DBG.Diagnostics.Assert(result == nElement);

        return true;
    }

    public int Head()
    {
        return nHead;
    }

    public int Tail()
    {
        return nTail;
    }

    public int Next(int nId)
    {
        return vList[nId].nNext;
    }

    public int Previous(int nId)
    {
        return vList[nId].nPrevious;
    }

    public TData this[int index]
    {
        get
        {
            DBG.Diagnostics.Assert(index != -1 && vList[index].bInitialized);
            return vList[index].data;
        }
        set
        {
            DBG.Diagnostics.Assert(index != -1 && vList[index].bInitialized);
            vList[index].data = value;
        }
    }

    public int Count()
    {
        return mCount;
    }

    /// <summary>
    /// Reports the backing list's allocated capacity, which can exceed Count because free slots are
    /// included.
    /// </summary>
    public int Capacity()
    {
        return vList.Capacity;
    }
}
