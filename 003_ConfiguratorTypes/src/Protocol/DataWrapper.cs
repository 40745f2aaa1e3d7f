/*
 * Holds a value array for XML transfer; a default-constructed instance holds an empty array.
 */
namespace ConfiguratorTypes.Protocol
{
    [System.Serializable]
    public class DataWrapper<T> where T : struct
    {
        public T[] data;

        public DataWrapper():this(new T[0])
        {

        }

        public DataWrapper(T[] data)
        {
            this.data = data;
        }
    }
}
