using System.Collections.Generic;

namespace ConfiguratorTypes.Tools
{
    /// <summary> Расширения IReadOnlyCollection </summary>
    public static class ReadOnlyCollectionExtensions
    {
        ///<summary> Поиск элемента в коллекции по значению </summary>
        public static int IndexOf<T>(this IReadOnlyCollection<T> self, T elementToFind)
        {
            // Counts position in enumeration order; returns -1 when the element is not found.
            // Equality uses object.Equals, so two nulls match.
            int retVal = 0;

            foreach (T element in self)
            {
                if (object.Equals(element, elementToFind))
                    return retVal;
                else
                    ++retVal;
            }

            return -1;
        }

    }
}
