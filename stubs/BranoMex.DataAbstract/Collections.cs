// Stand-in for the Data Abstract framework: named objects and their lists (BranoMex.Common.Collections).
using System;
using System.Collections.Generic;

namespace BranoMex.Common.Collections
{
    public interface INamedObject
    {
        string Name { get; set; }
    }

    public class NamedObject : INamedObject
    {
        public string Name { get; set; }
    }

    /// <summary>A list of named objects, found by name without regard to case.</summary>
    public class NamedObjectCollection<T> : List<T> where T : class, INamedObject
    {
        public T FindItem(string aName)
        {
            return Find(a => String.Equals(a.Name, aName, StringComparison.OrdinalIgnoreCase));
        }

        public int IndexOfName(string aName)
        {
            return FindIndex(a => String.Equals(a.Name, aName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
