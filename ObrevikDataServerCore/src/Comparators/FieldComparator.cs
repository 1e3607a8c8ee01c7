/*
 * Treats fields as equal when their UniqueName strings match, hashing that same name so hashed
 * collections agree.
 */
using Obrevik.DataServer.Core.Models;

namespace Obrevik.DataServer.Core.Comparators
{
    internal class FieldComparator : System.Collections.Generic.IEqualityComparer<Field>
    {
        public bool Equals(Field x, Field y) => x.UniqueName == y.UniqueName;

        public int GetHashCode(Field obj) => obj.UniqueName.GetHashCode();
    }
}
