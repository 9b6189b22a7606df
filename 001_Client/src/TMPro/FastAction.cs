/*
    Fast Action

    A linked list implementation of an action so removing an event is O(1)

    Note: does not keep track of which objects are alive or not, so make sure

    lifetime of attached action does not go beyond the lifetime of any
    objects attached to it.      
*/

using System;
using System.Collections.Generic;

namespace TMPro
{
    /// <summary>
    /// Each instance keeps its handlers twice: a linked list in call order, and a dictionary from
    /// each handler to its list node. Remove can then find and unlink a node without scanning the
    /// list. Add and Remove always change both collections together, so every node in the list has
    /// exactly one lookup entry.
    /// </summary>
    public class FastAction
    {
        private LinkedList<Action> delegates = new LinkedList<Action>();
        private Dictionary<Action, LinkedListNode<Action>> lookup = new Dictionary<Action, LinkedListNode<Action>>();
        
        public FastAction()
        {
            
        }
        
        /// <summary>
        /// A handler equal to one already added is ignored, so it runs only once per Call however
        /// often it is added. Delegate equality means the same method on the same target. A null
        /// handler fails inside the Dictionary lookup.
        /// </summary>
        public void Add(Action rhs)
        {
            if (lookup.ContainsKey(rhs)) return;
            lookup[rhs] = delegates.AddLast(rhs);
        }
        
        /// <summary>
        /// Removing a handler that was never added, or was already removed, does nothing.
        /// </summary>
        public void Remove(Action rhs)
        {
            LinkedListNode<Action> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }
        
        public void Call()
        {
                // Handlers run in add order. One added during Call runs in the same pass. A
                // handler that removes itself does not stop the handlers after it.
                for (var current = delegates.First; current != null; )
                {
                    // Next is read before the handler runs. If the handler removes its own node,
                    // that node is detached and no longer points anywhere.
                    var next = current.Next;
                    current.Value();
                    // A removed node has a null List. While the node is still linked, its live
                    // Next is followed, so changes made by the handler are seen. Once it is
                    // unlinked, the successor saved before the call is used.
                    current = current.List != null ? current.Next : next;
                }
        }
    }
    
    /// <summary>
    /// This works the same way as the parameterless version, but each handler receives one
    /// argument.
    /// </summary>
    public class FastAction<A>
    {
        private LinkedList<Action<A>> delegates = new LinkedList<Action<A>>();
        private Dictionary<Action<A>, LinkedListNode<Action<A>>> lookup = new Dictionary<Action<A>, LinkedListNode<Action<A>>>();

        public FastAction()
        {
            
        }
        
        public void Add(Action<A> rhs)
        {
            if (lookup.ContainsKey(rhs)) return;
            lookup[rhs] = delegates.AddLast(rhs);
        }
        
        public void Remove(Action<A> rhs)
        {
            LinkedListNode<Action<A>> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }
        
        public void Call(A a)
        {
                // Every handler in the pass receives the same value of a.
                for (var current = delegates.First; current != null; )
                {
                    var next = current.Next;
                    current.Value(a);
                    current = current.List != null ? current.Next : next;
                }
        }
    }
    
    /// <summary>
    /// This has the same list and lookup pairing as the parameterless version, with two arguments
    /// passed through.
    /// </summary>
    public class FastAction<A, B>
    {
        private LinkedList<Action<A, B>> delegates = new LinkedList<Action<A, B>>();
        private Dictionary<Action<A, B>, LinkedListNode<Action<A, B>>> lookup = new Dictionary<Action<A, B>, LinkedListNode<Action<A, B>>>();

        public FastAction()
        {
            
        }
        
        public void Add(Action<A, B> rhs)
        {
            if (lookup.ContainsKey(rhs)) return;
            lookup[rhs] = delegates.AddLast(rhs);
        }
        
        public void Remove(Action<A, B> rhs)
        {
            LinkedListNode<Action<A, B>> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }
        
        public void Call(A a, B b)
        {
                for (var current = delegates.First; current != null; )
                {
                    var next = current.Next;
                    current.Value(a, b);
                    current = current.List != null ? current.Next : next;
                }
        }
    }
    
    /// <summary>
    /// This has the same list and lookup pairing as the parameterless version, with three arguments
    /// passed through.
    /// </summary>
    public class FastAction<A, B, C>
    {
        private LinkedList<Action<A, B, C>> delegates = new LinkedList<Action<A, B, C>>();
        private Dictionary<Action<A, B, C>, LinkedListNode<Action<A, B, C>>> lookup = new Dictionary<Action<A, B, C>, LinkedListNode<Action<A, B, C>>>();

        public FastAction()
        {
            
        }
        
        public void Add(Action<A, B, C> rhs)
        {
            if (lookup.ContainsKey(rhs)) return;
            lookup[rhs] = delegates.AddLast(rhs);
        }
        
        public void Remove(Action<A, B, C> rhs)
        {
            LinkedListNode<Action<A, B, C>> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }
        
        public void Call(A a, B b, C c)
        {
                for (var current = delegates.First; current != null; )
                {
                    var next = current.Next;
                    current.Value(a, b, c);
                    current = current.List != null ? current.Next : next;
                }
        }
    }
}
