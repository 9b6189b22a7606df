/*
 * Queues outgoing meta-game messages and routes server responses to registered command handlers.
 * The queue head is the message being sent and awaited. AddResponse only buffers responses, and
 * service later handles them and then checks the head's timeouts. Each response goes to the global
 * handler for its command, completes the queue head when command and subcommand match, and then
 * triggers sending the next head. A progress waiter appears once the head has waited past the
 * force-wait limit and is hidden by name when a response for that command and subcommand arrives.
 */
namespace Network
{
    using Common.MetaGame;
    using Shared.Protocol;
    using System;
    using System.Collections.Generic;

    internal class MetaNetworkEventDispatcher : IMetaCommandDispatcher, ICommandHandler
    {
        private List<MetaMessageResponse> mIncomingResponses = new List<MetaMessageResponse>(0x20);
        private List<ClientMessage> mMessageQuery = new List<ClientMessage>(0x20);
        protected MetaNetwork Network { get; private set; }
        private Dictionary<MetaCommand, Network.Client.AbstractHandler> mEventHandlers = new Dictionary<MetaCommand, Network.Client.AbstractHandler>();
        /// <summary>
        /// -1 means not waiting, 0 means waiting with the start time not yet stamped, and any other
        /// value is the DateTime tick count when the wait clock started.
        /// </summary>
        private long mSendTime = -1L;

        /// <summary>
        /// Milliseconds the head may wait before the progress waiter is shown.
        /// </summary>
        private int mForceWaitTimeout = 3000;

        public MetaNetworkEventDispatcher(MetaNetwork network)
        {
            this.Network = network;
            // Starting in the waiting state has no effect until a message is queued, since the
            // timeout check returns on an empty queue.
            this.StartWaitSendedQuery();
        }

        void ICommandHandler.RegisterGlobalHandler(MetaCommand command, Network.Client.AbstractHandler handler)
        {
            if (command == MetaCommand.None)
            {
                Log.e("Network event handler command is undefined");
                return;
            }
            // Only one global handler is allowed per command; a second registration is logged and
            // ignored, and the first one is kept.
            if (mEventHandlers.ContainsKey(command))
            {
                Log.e("Network event handler '{0}' allredy exist", command);
                return;
            }

            mEventHandlers.Add(command, handler);
        }

        void ICommandHandler.StopHandlers()
        {
            foreach(var handler in mEventHandlers)
                handler.Value.Stop();
        }


        void ICommandHandler.RemoveLocalCommandHandlers(Network.Client.INetworkResponseListener owner, MetaCommand command, int subCommand)
        {
            foreach (var iter in mEventHandlers)
            {
                // MetaCommand.None acts as a wildcard here and removes the owner's subcommand
                // handlers from every registered command.
                if (command == MetaCommand.None || iter.Key == command)
                {
                    Network.Client.AbstractHandler handler = iter.Value;
                    if (handler != null)
                        handler.RemoveLocalCommandHandler(owner, subCommand);
                }
            }

            // Удалим  неоходимые локальные обработчики
            foreach (ClientMessage msg in mMessageQuery)
                if (msg.IsValidListener(owner, command, subCommand))
                    msg.Clear();
        }

        bool ICommandHandler.RegisterLocalCommandHandler(MetaCommand command, int subCommand, Network.Client.INetworkResponseListener owner, Network.Client.AbstractHandler.responseResultHandlerDelegate handler)
        {
            if (command == MetaCommand.None)
            {
                Log.e("Network event handler command is undefined");
                return false;
            }
            Network.Client.AbstractHandler h = GetHandler(command);
            if (h == null)
            {
                Log.e("Command handler {0} not found", command);
                return false;
            }

            // Returns false both when the command has no global handler and when that handler
            // rejects the subcommand; each case is logged.
            if (!h.RegisterLocalCommandHandler(subCommand, owner, handler))
            {
                Log.e("Can not register subcommand handler {0}.{1}", command, MetaNetwork.GetSubCommandName(command, subCommand));
                return false;
            }
            return true;
        }

        public void StartWaitSendedQuery()
        {
            mSendTime = 0;
        }

        public void StopWaitSendedQuery()
        {
            mSendTime = -1;
        }

        public bool WaitingSendedQuery
        {
            get
            {
                return mSendTime >= 0;
            }
        }

        int ToMillisecons(long ticks)
        {
            // There are 10,000 ticks per millisecond, so 25,000,000 ticks becomes 2500.
            return (int)(ticks / TimeSpan.TicksPerMillisecond);
        }

        public Network.Client.AbstractHandler GetHandler(MetaCommand command)
        {
            if (command == MetaCommand.None)
            {
                Log.e("Network event handler command is undefined");
                return null;
            }
            Network.Client.AbstractHandler handler = null;
            if (!mEventHandlers.TryGetValue(command, out handler))
            {
                return null;
            }
            return handler;
        }

        public void AddResponse(MetaMessageResponse respobse)
        {
            if (respobse == null)
                return;
            // Responses are only stored here; nothing is dispatched until service calls
            // ProcessIncomingCommands.
            mIncomingResponses.Add(respobse);
        }

        public void PushMessage(ClientMessage msg)
        {
            // SendNext tries the head; a head already in flight is not sent again (ClientMessage.Send
            // refuses a second send).
            mMessageQuery.Add(msg);
            SendNext();
        }

        /// <summary>
        /// Only the head can be popped, and only when both command and subcommand match; a response
        /// for any other message leaves the queue unchanged.
        /// </summary>
        private ClientMessage PopMessage(MetaCommand Command, byte subCommand)
        {
            if (mMessageQuery.Count == 0)
                return null;
            ClientMessage msg = mMessageQuery[0];

            if (msg.Command == Command && msg.SubCommand == subCommand)
            {
                mMessageQuery.RemoveAt(0);
                return msg;
            }
            return null;
        }

        private bool SendNext()
        {
            if (mMessageQuery.Count == 0)
                return false;
            ClientMessage msg = mMessageQuery[0];
            // The wait clock is reset to unstamped only when Send succeeds; otherwise it keeps
            // whatever state it had.
            if (msg.Send())
            {
                StartWaitSendedQuery();
                return true;
            }
            return false;
        }

        public void Clear()
        {
            // Turning the wait state off stops timeout checks until the next successful send.
            StopWaitSendedQuery();
            mIncomingResponses.Clear();
            foreach (ClientMessage msg in mMessageQuery)
                msg.Clear();
            mMessageQuery.Clear();
        }

        public void service()
        {
            // Responses are handled before timeouts, so a reply arriving in the same call as the
            // deadline completes the message instead of it being dropped.
            ProcessIncomingCommands();
            ProcessSendedQueryTimeouts();
        }

        private void ProcessSendedQueryTimeouts()
        {
            if (!WaitingSendedQuery || mMessageQuery.Count == 0)
                return;
            long now = DateTime.Now.Ticks;
            // The first check after a send stamps the clock, so elapsed time counts from the first
            // service call rather than from the send itself.
            if (mSendTime == 0)
                mSendTime = now;
            ClientMessage msg = mMessageQuery[0];

            int elapsed = ToMillisecons(now - mSendTime);
            if (!msg.ShowProgress && elapsed >= mForceWaitTimeout)
            {
                msg.ShowProgress = true;
                Network.ResponseWaiter.Show(MetaNetwork.GetMessageWaiterName(msg.Command, msg.SubCommand), "Waiting for server response", msg.Timeout);
            }

            // msg.Timeout is in seconds, and 0 or less means no deadline. With Timeout 10, the
            // head is dropped once 10000 ms have passed, its HandleResponse is not called here,
            // and the next message is sent.
            if (msg.Timeout > 0 && elapsed >= msg.Timeout * 1000)
            {
                mMessageQuery.RemoveAt(0);
                SendNext();
            }
        }

        private void ProcessIncomingCommands()
        {
            if (mIncomingResponses.Count > 0)
            {
                foreach (var command in mIncomingResponses)
                    HandleCommand(command);
                // The buffer is cleared only after the loop, so a handler must not call
                // AddResponse during dispatch, because changing a List inside its foreach throws.
                mIncomingResponses.Clear();
            }
        }

        private void HandleCommand(MetaMessageResponse command)
        {
            {
                Network.ResponseWaiter.Hide(MetaNetwork.GetMessageWaiterName(command.Command, command.SubCommand));
                // Any state other than Error.None goes to HandleFail together with that state.
                bool withError = command.State != Common.MetaGame.Error.None;

                var handler = GetHandler(command.Command);
                // A handler exception is logged and swallowed, so the queue head is still popped
                // and the next message is still sent.
                try
                {
                    if (handler != null)
                    {
                        if (withError)
                            handler.HandleFail(command.Command, command.SubCommand, command.State, command.Data);
                        else
                            handler.Handle(command.Command, command.SubCommand, command.Data);
                    }
                }
                catch(Exception ex)
                {
                    Log.wtf(string.Format("Exception while handle command {0}", command.Command), ex);
                }
                // The reply's SubCommand must equal the queued byte SubCommand, or the head stays.
                var msg = PopMessage(command.Command, command.SubCommand);
                if (msg != null)
                    msg.HandleResponse(command.State, command.Data);
                // Sending is retried even when nothing was popped, which gives a head whose
                // earlier Send failed another attempt.
                SendNext();
            }
        }
    }
}
