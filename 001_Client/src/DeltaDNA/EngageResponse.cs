/*
 * Callback delegate carrying a response string, a status code and error text.
 */
namespace DeltaDNA
{
	public delegate void EngageResponse(string response, int statusCode, string error);
}
