using System.Collections.Generic;

namespace Dalvato.Go.Common.DataTypes
{
    /// <summary>
    /// A set of distinct items.
    /// </summary>
    public class Set<T> : HashSet<T>
    {
    }
}
