/*
 * Serializes shared protocol messages with ProtocolSerializer and reads them back: a meta request
 * carrying a purchase, a meta response with no data, a request cut short by one byte, and a battle
 * message wrapped under its message code. It also runs DataPacker's private UT self-test through a
 * collecting IUTest. The constructor registers the proto models, and xUnit builds a new instance
 * for each test, so every test starts with them registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Common.MetaGame;
using Shared.Battle;
using Shared.Protocol;
using Xunit;

namespace Tests
{
	public class SharedProtocolTests
	{
		public SharedProtocolTests()
		{
			// As the client's InitState does before anything goes on the wire.
			Shared.Battle.Common.RegistrateProtoModels();
		}

		[Fact]
		public void MetaRequestCarryingAPurchaseIsReadBackEqual()
		{
			var request = new MetaMessageRequest(new PlayerPurchaseRequest(12, 3), MetaCommand.PURCHASES, 7);

			// toArray takes the message by ref, so the message must be held in a local variable
			// rather than passed as a new expression.
			byte[] data = ProtocolSerializer.toArray(ref request);
			var read = ProtocolSerializer.fromArray<MetaMessageRequest>(data);

			Assert.Equal(MetaCommand.PURCHASES, read.Command);
			Assert.Equal(7, read.SubCommand);
			var purchase = Assert.IsType<PlayerPurchaseRequest>(read.Data);
			Assert.Equal(12, purchase.purchaseBoxId);
			Assert.Equal(3, purchase.priceId);
		}

		[Fact]
		public void MetaResponseWithoutDataKeepsItsStateAndANullData()
		{
			var response = new MetaMessageResponse(null, MetaCommand.GAME_OPERATION, (byte)GameSubCommand.acceptBattle, Error.BATTLEBUSY);

			var read = ProtocolSerializer.fromArray<MetaMessageResponse>(ProtocolSerializer.toArray(ref response));

			Assert.Null(read.Data);
			Assert.Equal(MetaCommand.GAME_OPERATION, read.Command);
			Assert.Equal((byte)GameSubCommand.acceptBattle, read.SubCommand);
			Assert.Equal(Error.BATTLEBUSY, read.State);
		}

		[Fact]
		public void CutMessageIsRefused()
		{
			var request = new MetaMessageRequest(new PlayerNameRequest("Bot 1"), MetaCommand.PLAYER_OPERATION, 1);
			byte[] data = ProtocolSerializer.toArray(ref request);

			// With the last byte dropped, fromArray must return null rather than a partly read
			// message.
			Assert.Null(ProtocolSerializer.fromArray<MetaMessageRequest>(data.AsSpan(0, data.Length - 1).ToArray()));
		}

		[Fact]
		public void BattleMessageTravelsUnderItsMessageCode()
		{
			var wrapper = new MessageWrapper(MessageType.InformServerAboutClientPreparingProgress, new BattleLoadingProgress(new BattleTopology.PlayerRole(2, 1), 60));

			var read = ProtocolSerializer.fromArray<MessageWrapper>(ProtocolSerializer.toArray(ref wrapper));

			Assert.Equal(MessageType.InformServerAboutClientPreparingProgress, read.messageType);
			var progress = Assert.IsType<BattleLoadingProgress>(read.messageData);
			Assert.Equal(new BattleTopology.PlayerRole(2, 1), progress.Role);
			Assert.Equal(60, progress.Progress);
		}

		/// <summary>
		/// Records failures instead of throwing, so a failed check inside DataPacker's UT does not
		/// stop its later checks, and the test reports them all at once.
		/// </summary>
		class UTest : UT.IUTest
		{
			public readonly List<string> Failures = new List<string>();

			public void Equal(object expected, object actual)
			{
				if (!object.Equals(expected, actual))
					Failures.Add(expected + " != " + actual);
			}

			public void Assert(bool condition)
			{
				if (!condition)
					Failures.Add("assert");
			}
		}

		[Fact]
		public void DataPackerPacksAndUnpacksItsValues()
		{
			var test = new UTest();
			// UT is private and static, so it is reached by reflection, and the attribute check
			// confirms it is the marked self-test.
			MethodInfo ut = typeof(DataPacker).GetMethod("UT", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.NotNull(ut.GetCustomAttribute<UT.UTAttribute>());

			ut.Invoke(null, new object[] { test });

			Assert.Empty(test.Failures);
		}
	}
}
