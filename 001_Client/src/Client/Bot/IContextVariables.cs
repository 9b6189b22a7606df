/*
 * String-keyed store of untyped values, so callers cast what GetVar returns.
 */
namespace Client.Bot
{
	public interface IContextVariables
	{
		void SetVar(string var, object value);
		object GetVar(string var);
	}
}
