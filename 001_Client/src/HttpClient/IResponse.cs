namespace HttpClient
{
	/// <summary>
	/// Result of an HTTP call: body, error text (empty or null on success) and HTTP status.
	/// </summary>
	public interface IResponse
	{
		string getError();
		string getContent();
		int getStatusCode();
	}
}
