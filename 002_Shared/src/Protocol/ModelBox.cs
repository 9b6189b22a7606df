namespace Shared.Protocol
{
	/// <summary>
	/// Holds one model; the side that receives it wraps the model in its own box type.
	/// </summary>
	public class ModelBox<T> where T : class
	{
		private T mData;

		public ModelBox(T data)
		{
			mData = data;
		}

		public T Data
		{
			get { return mData; }
		}

		public void Init(T data)
		{
			mData = data;
		}
	}
}
