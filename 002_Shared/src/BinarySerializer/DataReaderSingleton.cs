namespace Shared.BinarySerializer
{
    /// <summary>
    /// One reader per thread and factory type; callers Reset it onto their data.
    /// </summary>
    public static class DataReaderSingleton<F> where F : IDataStructFactory, new()
    {
        [System.ThreadStatic]
        static DataReader sInstance;

        public static DataReader Instance
        {
            get { return sInstance ?? (sInstance = new DataReader(new F())); }
        }
    }
}
