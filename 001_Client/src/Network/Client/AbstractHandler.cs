/*
 * Routes the results of one meta command to callbacks by sub-command number. A subclass registers
 * at most one success handler and one fail handler per sub-command. Outside listeners add local
 * handlers, one per owner per sub-command; each local handler gets both successes, with
 * Error.NoError, and failures. Handle and HandleFail call the registered handler first, then every
 * local handler, and return whether anything ran. While the local handlers of a sub-command are
 * running, registering or removing a local handler for that same sub-command is queued and applied
 * after the loop, so the list being iterated is not changed under it.
 */
using System.Collections.Generic;
using Common.MetaGame;
using Shared.BinarySerializer;

namespace Network.Client
{
    public abstract partial class AbstractHandler
    {
        public AbstractHandler(MetaNetwork net)
        {
            Network = net;
        }

        protected MetaNetwork Network { get; private set; }

        /// <summary>
        /// The success path runs the subclass handler, then the local handlers with Error.NoError.
        /// It returns true if either ran; otherwise it logs a warning and returns false.
        /// </summary>
        public virtual bool Handle(MetaCommand command, int subCommand, IDataStruct response)
        {
            Log.d("Handle SUCCESS: {0}.{1}", command, MetaNetwork.GetSubCommandName(command, subCommand));
            var wasHandled = false;
            var handler = GetHandler(subCommand);
            if (handler != null)
            {
                handler(response);
                wasHandled = true;
            }
            wasHandled |= TryProcessLocalHandlers(subCommand,Error.NoError,response);
            if (!wasHandled)
                Log.w("Handler not set for: {0}.{1}", command, MetaNetwork.GetSubCommandName(command, subCommand));

            return wasHandled;
        }

        /// <summary>
        /// Follows the same order as Handle, but passes the server's error code to both the fail
        /// handler and the local handlers. A negative subCommand leaves the sub-command name out of
        /// the warning.
        /// </summary>
        public virtual bool HandleFail(MetaCommand command, int subCommand, Error code, IDataStruct response)
        {
            var wasHandled = false;
            var handler = GetFailHandler(subCommand);
            if (handler != null)
            {
                handler(code, response);
                wasHandled = true;
            }
            wasHandled |= TryProcessLocalHandlers(subCommand, code, response);
            if (!wasHandled)
                Log.w("Fail handler not set for: {0}.fail", command + (subCommand >= 0
                                                                    ? "." + MetaNetwork.GetSubCommandName(command, subCommand)
                                                                    : string.Empty));

            return wasHandled;
        }

        public delegate void successHandlerDelegate(IDataStruct response);
        public delegate void failHandlerDelegate(Error code, IDataStruct response);
        /// <summary>
        /// The local-handler signature, shared by success and failure so that one callback sees
        /// both; on success, code is Error.NoError.
        /// </summary>
        public delegate void responseResultHandlerDelegate(Error code, IDataStruct response);
        private Dictionary<int, successHandlerDelegate> mSuccessHandlers;
        private Dictionary<int, failHandlerDelegate> mFailHandlers;
        /// <summary>
        /// Local handlers keyed by sub-command, with one OverridedHandlers entry per owner, called
        /// in the order the owners were first added.
        /// </summary>
        private Dictionary<int, List<OverridedHandlers>> mOverrideHandlers; 
        /// <summary>
        /// The sub-command whose local handlers are running right now; it starts at -1 and is set
        /// to 0 after each dispatch. Registration and removal compare against it to decide whether
        /// to defer.
        /// </summary>
        private int mHandlingSubCommand = -1;
        /// <summary>
        /// Removals asked for during dispatch, stored as (sub-command, owner) pairs. When a pair is
        /// applied, a null owner matches the first entry in the list.
        /// </summary>
        private List<KeyValuePair<int,INetworkResponseListener>> _deferredUnregisterLocalHandler;
        /// <summary>
        /// Registrations asked for during dispatch, stored as (sub-command, (owner, handler)) and
        /// replayed after the loop.
        /// </summary>
        private List<KeyValuePair<int,KeyValuePair<INetworkResponseListener,responseResultHandlerDelegate>>> _deferredRegisterLocalHandler;
        /// <summary>
        /// Creates the table on first use. A null handler, or a second handler for a sub-command
        /// that already has one, is logged and ignored, and the first handler is kept.
        /// </summary>
        protected void RegisterHandler(int subCommand, successHandlerDelegate handler)
        {
            if (handler == null)
            {
                Log.e("{0} handler must be not null", subCommand);
                return;
            }
            if (mSuccessHandlers == null)
                mSuccessHandlers = new Dictionary<int, successHandlerDelegate>();
            if (mSuccessHandlers.ContainsKey(subCommand))
            {
                Log.e("{0} handler already exist", subCommand);
                return;
            }
            mSuccessHandlers.Add(subCommand, handler);
        }

        /// <summary>
        /// Same rules as RegisterHandler, applied to the fail table.
        /// </summary>
        protected void RegisterFailHandler(int subCommand, failHandlerDelegate handler)
        {
            if (handler == null)
            {
                Log.e("{0} fail handler must be not null", subCommand);
                return;
            }
            if (mFailHandlers == null)
                mFailHandlers = new Dictionary<int, failHandlerDelegate>();
            if (mFailHandlers.ContainsKey(subCommand))
            {
                Log.e("{0} fail handler already exist", subCommand);
                return;
            }
            mFailHandlers.Add(subCommand, handler);
        }

        /// <summary>
        /// Holds one handler per owner. Set replaces it and logs an error if one was already there,
        /// so registering the same owner again overwrites its callback instead of adding a second
        /// one.
        /// </summary>
        protected class OverridedHandlers
        {
            public INetworkResponseListener owner;
            public responseResultHandlerDelegate handler;

            public OverridedHandlers(INetworkResponseListener owner)
            {
                this.owner = owner;
            }

            public void Set(responseResultHandlerDelegate handler)
            {
                if (this.handler != null)
                    Log.e("Handler redefinition. Owner: {0}, Handler name: {1}",owner.GetType(), handler.Method.Name);

                this.handler = handler;
            }
        }

        /// <summary>
        /// Returns false only for a null owner or a null handler. A deferred registration also
        /// returns true, even though it takes effect only after the current dispatch ends.
        /// </summary>
        public bool RegisterLocalCommandHandler(int subCommand, INetworkResponseListener owner, responseResultHandlerDelegate handler)
        {
            if (owner == null || handler == null)
            {
                Log.e("{0} owner or handler must be not null", subCommand);
                return false;
            }
            if (mOverrideHandlers == null)
                mOverrideHandlers = new Dictionary<int, List<OverridedHandlers>>();
            // A handler for the sub-command that is dispatching right now is queued, because
            // adding to the list being looped over in TryProcessLocalHandlers would disturb that
            // loop.
            if (mHandlingSubCommand >= 0 && mHandlingSubCommand == subCommand)
            {
                DeferredRegisterLocal(subCommand, owner, handler);
                return true;
            }
            List<OverridedHandlers> handlers;
            if (!mOverrideHandlers.TryGetValue(subCommand, out handlers))
            {
                handlers = new List<OverridedHandlers>();
                mOverrideHandlers.Add(subCommand, handlers);
            }
            OverridedHandlers handlersForOwner = null;
            foreach (var overridedHandler in handlers)
            {
                if (overridedHandler.owner == owner)
                {
                    handlersForOwner = overridedHandler;
                    break;
                }
            }
            if (handlersForOwner == null)
            {
                handlersForOwner = new OverridedHandlers(owner);
                handlers.Add(handlersForOwner);
            }
            handlersForOwner.Set(handler);
            
            return true;
        }
        /// <summary>
        /// With the defaults, subCommand 0 means every sub-command and a null owner means any
        /// owner. For each matching sub-command, the first matching entry is removed or deferred,
        /// then the inner loop stops. For example, RemoveLocalCommandHandler(listener) takes
        /// listener's entry out of every sub-command it had registered on.
        /// </summary>
        public void RemoveLocalCommandHandler(INetworkResponseListener owner = null, int subCommand = 0)
        {
            if (mOverrideHandlers == null)
                return;
            foreach(var handlers in mOverrideHandlers)
            {
                if (subCommand == 0 || subCommand == handlers.Key)
                {
                    foreach (var handler in handlers.Value)
                    {
                        if(owner == null || handler.owner == owner)
                        {
                            // An entry under the sub-command that is dispatching right now is
                            // queued rather than removed, since its list is being iterated.
                            if (mHandlingSubCommand <= 0 || handlers.Key != mHandlingSubCommand)
                                handlers.Value.Remove(handler);
                            else
                                DeferredUnregisterLocal(owner, handlers.Key);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets mHandlingSubCommand around the loop so that register or remove calls made from
        /// inside a handler are deferred. Once the loop ends, it applies the queued work.
        /// </summary>
        private bool TryProcessLocalHandlers(int subCommand, Error code, IDataStruct response)
        {
            bool wasHandled = false;
            if (mOverrideHandlers == null)
                return wasHandled;
            List<OverridedHandlers> handlers = null;
            mOverrideHandlers.TryGetValue(subCommand, out handlers);
            if (handlers == null)
                return wasHandled;
            mHandlingSubCommand = subCommand;
            foreach (var handler in handlers)
            {
                if (handler.handler != null)
                {
                    handler.handler(code, response);
                    wasHandled = true;
                }
            }
            // Removals run before registrations. So an owner that removes itself and then
            // registers again during dispatch ends up registered with its new handler.
            mHandlingSubCommand = 0;
            ProcessDeferredUnregisterLocal();
            ProcessDeferredRegisterLocal();
            return wasHandled;
        }

        private void ProcessDeferredUnregisterLocal()
        {
            if(mOverrideHandlers == null || mOverrideHandlers.Count == 0 || _deferredUnregisterLocalHandler == null || _deferredUnregisterLocalHandler.Count == 0)
                return;
            for (int i = 0;i < _deferredUnregisterLocalHandler.Count; ++i)
            {
                var keyValue = _deferredUnregisterLocalHandler[i];
                var subCommand = keyValue.Key;
                List<OverridedHandlers> handlers = null;
                mOverrideHandlers.TryGetValue(subCommand, out handlers);
                if (handlers != null)
                {
                    foreach (var handler in handlers)
                    {
                        var owner = _deferredUnregisterLocalHandler[i].Value;
                        if (owner == null || handler.owner == owner)
                        {
                            handlers.Remove(handler);
                            break;
                        }
                    }
                    // A list emptied here is dropped from the map; the immediate removal path in
                    // RemoveLocalCommandHandler leaves empty lists in place.
                    if(handlers.Count == 0)
                        mOverrideHandlers.Remove(subCommand);
                }
            }
            _deferredUnregisterLocalHandler.Clear();
        }

        private void DeferredUnregisterLocal(INetworkResponseListener owner, int subCommand)
        {
            if (_deferredUnregisterLocalHandler == null)
                _deferredUnregisterLocalHandler = new List<KeyValuePair<int, INetworkResponseListener>>();
            // Skips a pair that is already queued, so each sub-command and owner pair is recorded
            // only once.
            foreach (var unregisted in _deferredUnregisterLocalHandler)
            {
                if (unregisted.Key == subCommand && unregisted.Value == owner)
                    return;
            }
            _deferredUnregisterLocalHandler.Add(new KeyValuePair<int, INetworkResponseListener>(subCommand, owner));
        }

        private void DeferredRegisterLocal(int subCommand, INetworkResponseListener owner, responseResultHandlerDelegate handler)
        {
            if (_deferredRegisterLocalHandler == null)
                _deferredRegisterLocalHandler = new List<KeyValuePair<int, KeyValuePair<INetworkResponseListener, responseResultHandlerDelegate>>>();
            _deferredRegisterLocalHandler.Add(new KeyValuePair<int, KeyValuePair<INetworkResponseListener, responseResultHandlerDelegate>>(subCommand, new KeyValuePair<INetworkResponseListener, responseResultHandlerDelegate>(owner, handler)));
        }

        /// <summary>
        /// Replays the queued registrations through RegisterLocalCommandHandler after dispatch for
        /// their sub-command has finished, then empties the queue.
        /// </summary>
        private void ProcessDeferredRegisterLocal()
        {
            if (_deferredRegisterLocalHandler == null || _deferredRegisterLocalHandler.Count == 0)
                return;
            foreach (var registerHandler in _deferredRegisterLocalHandler)
            {
                RegisterLocalCommandHandler(registerHandler.Key, registerHandler.Value.Key, registerHandler.Value.Value);
            }
            _deferredRegisterLocalHandler.Clear();
        }

        /// <summary>
        /// Returns null when no success table exists yet or when nothing is registered for
        /// subCommand.
        /// </summary>
        private successHandlerDelegate GetHandler(int subCommand)
        {
            successHandlerDelegate handler = null;
            if (mSuccessHandlers != null)
            {
                mSuccessHandlers.TryGetValue(subCommand, out handler);
            }
            return handler;

        }

        /// <summary>
        /// Returns null when no fail table exists yet or when nothing is registered for subCommand.
        /// </summary>
        private failHandlerDelegate GetFailHandler(int subCommand)
        {
            failHandlerDelegate handler = null;
            if (mFailHandlers != null)
            {
                mFailHandlers.TryGetValue(subCommand, out handler);
            }
            return handler;

        }

        /// <summary>
        /// Empty here; NetworkLayer.CloseMetaConnection calls it on the meta network.
        /// </summary>
        public virtual void Stop()
        {
              
        }
    }
}
