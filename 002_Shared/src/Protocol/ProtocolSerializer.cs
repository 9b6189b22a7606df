using Shared.BinarySerializer;

namespace Shared.Protocol
{
	/// <summary>
	/// A protocol message to bytes and back, through this thread's protocol writer and reader.
	/// </summary>
	public static class ProtocolSerializer
	{
		public static byte[] toArray<T>(ref T model) where T : IDataStruct
		{
			var writer = Writers.the.getWriter();
			writer.Add(ref model);
			return writer.GetByteData();
		}

		/// <summary>
		/// Null when the bytes do not hold a whole T.
		/// </summary>
		public static T fromArray<T>(byte[] data) where T : class, IDataStruct
		{
			T model = null;
			var reader = ProtocolReader.ThreadInstance(data);
			return reader.Add(ref model) ? model : null;
		}
	}
}
