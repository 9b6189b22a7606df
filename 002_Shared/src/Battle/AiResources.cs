namespace Shared.Battle
{
	public abstract partial class Common
	{
		protected partial class Ai
		{
			/// <summary>
			/// The AI resources a world offers its strategies; the trusted side extends them with
			/// its strategy factory (AiTrusted.ITrustedResources).
			/// </summary>
			public interface IResources
			{
			}
		}
	}
}
