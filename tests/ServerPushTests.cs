using System.Linq;
using Client.CoreLoop;
using Common.MetaGame;
using Shared.Protocol;
using Xunit;
using static Shared.Meta.Purchases;

namespace Tests
{
	/// <summary>
	/// What the server stand-in pushes, as the client's core loop takes it in.
	/// </summary>
	public class ServerPushTests
	{
		/// <summary>
		/// The store's boxes reach the client's player data unasked when it connects; a hero bought from them
		/// at the price the hero screens spend joins the player's heroes.
		/// </summary>
		[Fact]
		public void ThePurchaseBoxesReachTheClientOnConnectAndAHeroIsBoughtFromThem()
		{
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(CoreLoopState.MainMenu);
				var data = run.Machine.PlayerData;
				run.StepUntil(() => data.PurchasesData.Get() != null);
				Box box = data.PurchasesData.Get().First(b => b.Item.ItemType == Item.Type.PurchaseHero
					&& data.HeroData.Get().All(h => h.ID != b.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID)));
				short hero = box.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID);
				Price price = box.Prices.First(p => p.UncomValue != 0);
				int uncom = data.CommonData.Get().UncomBalance;

				Network.NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.Purchases, 17, new PlayerPurchaseRequest(box.Id, price.Id), run.Machine);
				run.StepUntil(() => data.HeroData.Get().Any(h => h.ID == hero));
				run.StepUntil(() => data.CommonData.Get().UncomBalance == uncom - price.UncomValue);
			}
		}
	}
}
