/*
 * Wraps the array a Modbus call returns. A non-null array sets IsValid and sets RowsCount to its
 * length, while null leaves IsValid false, RowsCount zero and Data null.
 */
using System.Collections;

namespace Configurator.ModBus
{
    public class CommandResult<TData> : IEnumerable where TData : struct
    {
        public CommandResult(TData[] data)
        {
            if (data != null)
            {
                Data = data;
                RowsCount = data.Length;
                IsValid = true;
            }
        }

        public TData[] Data { get; }
        public int RowsCount { get; }
        public bool IsValid { get; }

        public IEnumerator GetEnumerator()
        {
            return Data.GetEnumerator();
        }
    }
}
