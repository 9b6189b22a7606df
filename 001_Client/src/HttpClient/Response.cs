/*
 * HTTP reply passed to request callbacks: body, error text and status code, set once in the
 * constructor and read through the IResponse getters.
 */
namespace HttpClient
{
	public class Response : IResponse
	{
		protected readonly string content;
		protected readonly string error;
		protected readonly int    statusCode;

		public Response(string content, string error, int statusCode)
		{
			this.content	= content;
			this.error		= error;
			this.statusCode	= statusCode;
		}

		public string getError()
		{
			return error;
		}

		public string getContent()
		{
			return content;
		}

		public int getStatusCode()
		{
			return statusCode;
		}
	}
}
