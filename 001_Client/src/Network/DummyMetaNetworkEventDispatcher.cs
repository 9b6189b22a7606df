using Network.Client;
using Shared.BinarySerializer;
using Shared.Protocol;
using Common.MetaGame;

namespace Network
{
	/// <summary>
	/// No-op dispatcher: registrations fail and responses and messages are discarded.
	/// </summary>
	internal class DummyMetaNetworkEventDispatcher : IMetaCommandDispatcher, ICommandHandler
	{
		public DummyMetaNetworkEventDispatcher()
		{
		}

		/// <summary>
		/// Регистрация глобального обработчика события
		/// Данный обработчик будет вызван для любого входящего сообщения с указанной команды
		/// For example: event.RegisterGlobalHandler(MetaCommandType.AUTH, &OnAuthQuery);
		/// </summary>
		/// <param name="command"></param>
		/// <param name="handler"></param>
		void ICommandHandler.RegisterGlobalHandler(MetaCommand command, AbstractHandler handler)
		{
			// Do nothing
		}

		/// <summary>
		/// Регистрация локального обработчика для ответов, ассоцированных с данным клиентом
		/// В случае, если команда command == 0 - будет перехватываться Все входящие для данного игрока пакеты
		/// Например. event.RegisterLocalCommandHandler(MetaCommandType.GENERIC, 3, iGameClient, iGameClient.OnGenericResultRequest);0
		/// </summary>
		/// <param name="command"></param>
		/// <param name="subCommand"></param>
		/// <param name="owner"></param>
		/// <param name="handler"></param>
		/// <returns></returns>
		bool ICommandHandler.RegisterLocalCommandHandler(MetaCommand command, int subCommand, INetworkResponseListener owner, AbstractHandler.responseResultHandlerDelegate handler)
		{
			// Do nothing
			return false;
		}
		
		/// <summary>
		/// Удаление локальных обработчиков ответов для данного клиента
		/// если command == 0, то будут грохнуты все обработчики для данного клиента
		/// если subCommand == 0, то будут грохнуты все обработчики для данной команды для данного клиента
		/// Пример: event.RemoveLocalCommandHandler(MetaCommandType.GENERIC, 3, iGameClient)
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="command"></param>
		/// <param name="subCommand"></param>
		void ICommandHandler.RemoveLocalCommandHandlers(INetworkResponseListener owner, MetaCommand command, int subCommand)
		{
			// Do nothing
		}
		
		/// <summary>
		/// Nothing runs here, so there is nothing to stop.
		/// </summary>
		void ICommandHandler.StopHandlers()
		{
			// Do nothing
		}

		/// <summary>
		/// Диспетчеризация сообщения с последующим вызовом соостветсвующего обработчика
		/// </summary>
		/// <param name="wrapper"></param>
		public void AddResponse(MetaMessageResponse wrapper)
		{
			// Do nothing
		}

		public void Clear()
		{
			// Do nothing
		}

		public void PushMessage(ClientMessage msg)
		{
			// Do nothing
		}
	}
}
