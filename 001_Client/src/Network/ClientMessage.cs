using Common.MetaGame;
using Network.Client;
using Shared.BinarySerializer;

namespace Network
{
	/// <summary>
	/// One request with its optional reply handler. It can be sent only once, and the handler is
	/// released after the reply.
	/// </summary>
	public class ClientMessage
	{
		/// <summary>
		/// Used whenever a timeout of zero or less is given.
		/// </summary>
		public const double DEFAULT_TIMEOUT_SEC = 10f;
		public delegate void responseHandler( ClientMessage message );
		private responseHandler mResponseHandler;
		
		/// <summary>
		/// ClientMessage ctor
		/// </summary>
		/// <param name="network">Network that to send this message.</param>
		/// <param name="command">Main command.</param>
		/// <param name="subCommand">Sub command of <see cref="command"/></param>
		/// <param name="data">Data.</param>
		public ClientMessage(IMetaNetwork network, MetaCommand command, byte subCommand, Shared.BinarySerializer.IDataStruct data)
			:this(network, command, subCommand, data, false, DEFAULT_TIMEOUT_SEC)
		{
		}

		/// <summary>
		/// ClientMessage ctor
		/// </summary>
		/// <param name="network">Network that to send this message.</param>
		/// <param name="command">Main command.</param>
		/// <param name="subCommand">Sub command of <see cref="command"/></param>
		/// <param name="data">Data.</param>
		/// <param name="showProgress">If it is to set as true then this value means that message is not reactivity and after message is sended network will be waiting for response before request another.</param>
		public ClientMessage(IMetaNetwork network, MetaCommand command, byte subCommand, Shared.BinarySerializer.IDataStruct data, bool showProgress)
			: this(network, command, subCommand, data, showProgress, DEFAULT_TIMEOUT_SEC)
		{
		}

		/// <summary>
		/// ClientMessage ctor
		/// </summary>
		/// <param name="network">Network that to send this message.</param>
		/// <param name="command">Main command.</param>
		/// <param name="subCommand">Sub command of <see cref="command"/></param>
		/// <param name="data">Data.</param>
		/// <param name="showProgress">If it is to set as true then this value means that message is not reactivity and after message is sended network will be waiting for response before request another.</param>
		public ClientMessage(IMetaNetwork network, MetaCommand command, byte subCommand, Shared.BinarySerializer.IDataStruct data, bool showProgress, double timeout)
		{
			this.Network		= network;
			this.Command        = command;
			this.SubCommand     = subCommand;
			this.RequestData    = data;
			this.ShowProgress   = showProgress;
			this.Timeout		= timeout <= 0f ? DEFAULT_TIMEOUT_SEC : timeout;
			// MAX_ERROR marks "no reply yet", so IsOk stays false until a response is handled.
			this.ResponseState  = Error.MAX_ERROR;
		}
             		
		protected IMetaNetwork Network			{ get; private set; }
		public	MetaCommand	 Command			{ get; private set; }
		public  byte		 SubCommand			{ get; private set; }
		public  IDataStruct  RequestData		{ get; private set; }
		public  IDataStruct  ResponseData		{ get; private set; }
		public  Error	     ResponseState		{ get; private set; }
		public  bool		 IsOk				{ get { return this.ResponseState == Error.OK; } }
		public  double		 Timeout			{ get; private set; }
		public  bool		 ShowProgress   	{ get; set; }
		public	bool		 isSended			{ get; private set; }
		public	Network.Client.INetworkResponseListener Owner { get; private set; }

		public bool Send()
		{
			// The isSended check stops duplicate sends. Send passes no timeout, so the network
			// default applies.
			if (isSended || Command == MetaCommand.NONE || this.SubCommand < 0)
			{
				return false;
			}

			isSended = true;
			this.Network.Send(Command, SubCommand, RequestData, ShowProgress);
			return true;
		}

		public void Clear()
		{
			mResponseHandler= null;
			Owner			= null;
		}

		public bool IsValidListener(Network.Client.INetworkResponseListener owner, MetaCommand command, int subCommand)
		{
			if (owner == null)
				return false;

			// NONE as the command, or a sub-command of zero or less, acts as a wildcard.
			return Owner == owner && (command == MetaCommand.NONE || this.Command == command) && (subCommand <= 0 || this.SubCommand == subCommand);
		}

		public ClientMessage ResponseHandler(responseHandler handler)
		{
			mResponseHandler = handler;
			return this;
		}

		public ClientMessage SetOwner(Network.Client.INetworkResponseListener owner)
		{
			Owner = owner;
			return this;
		}

		/// <summary>
		/// State and data are stored only when a handler exists. Clear always runs, so a message
		/// answers at most once.
		/// </summary>
		public void HandleResponse(Error state, IDataStruct response)
		{
			if (mResponseHandler != null)
			{
				ResponseState = state;
				ResponseData  = response;
				mResponseHandler(this);
			}
			Clear();
		}
	}
}
