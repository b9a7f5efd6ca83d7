/*
 * Turns remote LINQ table queries into the DABindingList they already produce, and sets the Mono
 * workaround flag once, when the type is first used. Under Mono it adds an item to a probe list,
 * then subscribes to ListChanged and sets the item's Change member. If the list raises ListChanged
 * in response, MonoChanged clears the flag. DABindingList reads the flag to decide whether it
 * subscribes to each item's PropertyChanged itself. The public setter lets callers override the
 * result of the probe.
 */
namespace BranoMex.DataAbstract.Linq
{
    using global::System;
    using global::System.Data;
    using global::System.Collections.Generic;
    using System.Collections;
    using BranoMex.DataAbstract.Linq;
    using global::System.Linq;
    using global::System.ComponentModel;
    using global::System.Runtime.CompilerServices;

    public static class BindingListExtensions
    {
        // Fields
        private static bool fUseMonoWorkaround;

        // Methods
        static BindingListExtensions()
        {
            // Type.GetType returns a type for this name only when running on Mono, so on other
            // runtimes the flag stays false.
            if (Type.GetType("Mono.Runtime") != null)
            {
                fUseMonoWorkaround = true;
                BindingList<MonoBindingListTestClass> list = new BindingList<MonoBindingListTestClass>();
                MonoBindingListTestClass probe = list.AddNew();
                // Subscribing after AddNew keeps the ItemAdded event raised by AddNew from
                // clearing the flag; only a notification caused by the property change below
                // counts.
                list.ListChanged += new ListChangedEventHandler(BindingListExtensions.MonoChanged);
                probe.Change = true;
            }
        }

        public static DABindingList<T> ToDABindingList<T>(this IEnumerable<T> data) where T: class, new()
        {
            // Yields null unless data is an IRemoteTableQuery whose GetEnumerable result is a
            // DABindingList of the same T; any other enumerable, including a plain in-memory one,
            // leads to the exception.
            DABindingList<T> list = ((data is IRemoteTableQuery) ? (data as IRemoteTableQuery).GetEnumerable() : null) as DABindingList<T>;
            if (list == null)
            {
                throw new DAException("ToDABindingList only works on RDA queries with UseBindableClass set to true");
            }
            return list;
        }

        /// <summary>
        /// Goes through the same unwrapping as ToDABindingList, then appends every item of the
        /// unwrapped list to bindingList in list order, so bindingList ends up with items it
        /// already held plus these.
        /// </summary>
        public static void FillDABindingList<T>(this IEnumerable<T> data, IDABindingList bindingList) where T: class, new()
        {
            DABindingList<T> list = ((data is IRemoteTableQuery) ? (data as IRemoteTableQuery).GetEnumerable() : null) as DABindingList<T>;
            if (list == null)
            {
                throw new DAException("ToDABindingList only works on RDA queries with UseBindableClass set to true");
            }
            using (IEnumerator<T> enumerator = ((list != null) ? list.GetEnumerator() : null))
            {
                while (enumerator.MoveNext())
                {
                    T current = enumerator.Current;
                    bindingList.Add(current);
                }
            }
        }

        /// <summary>
        /// Runs only for the probe list's ListChanged, so a raised notification turns the
        /// workaround off.
        /// </summary>
        private static void MonoChanged(object sender, ListChangedEventArgs e)
        {
            fUseMonoWorkaround = false;
        }

        // Properties
        public static bool UseMonoWorkaround
        {
            get
            {
                return fUseMonoWorkaround;
            }
            set
            {
                fUseMonoWorkaround = value;
            }
        }
    }
}
