/*
 * Tracks edits to a bound list of T as DeltaChange entries on its RemoteTable, so that saving
 * through the data adapter sends inserts, updates and deletes. fModifiedList keys each item to a
 * single change: later edits to the same item update that entry or replace it instead of adding
 * more. OnListChanged turns ItemAdded and ItemChanged into changes and RemoveItem records deletes,
 * while InsertItem fills auto-increment keys beforehand. MergeRecords folds incoming records in by
 * primary key while IgnoreChange suppresses tracking. When UseMonoWorkaround is on, the list
 * subscribes to each item's PropertyChanged and raises ItemChanged from Child_PropertyChanged.
 */
namespace BranoMex.DataAbstract.Linq
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using BranoMex.DataAbstract.Linq;
    using BranoMex.DataAbstract.Schema;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Threading;

    public partial class DABindingList<T> : BindingList<T>, IDABindingList, IDAApplyChangesCallback where T: class, new()
    {
        // Fields
        private bool fIgnoreChange;
        /// <summary>
        /// Index of the item last reported by Child_PropertyChanged, or -1; lets repeated changes
        /// on one item skip the IndexOf scan.
        /// </summary>
        private int fPrevChange;
        /// <summary>
        /// Property descriptors of T, fetched on the first property change and reused.
        /// </summary>
        private PropertyDescriptorCollection fMonoProps;
        /// <summary>
        /// Public properties typed AutoInc or LargeAutoInc by their DataTypeAttribute, filled once
        /// by the constructor.
        /// </summary>
        private List<PropertyInfo> fIdentityProperties;
        /// <summary>
        /// Holds at most one change per item, keyed with the dictionary's default comparer for T;
        /// cleared after changes are applied or reset.
        /// </summary>
        private Dictionary<T, DeltaChange> fModifiedList;
        /// <summary>
        /// Primary-key properties of T, built on first use by FindMatchingRecord or MergeRecord.
        /// </summary>
        private PropertyInfo[] fIDProp;
        private PropertyInfo[] fAllProps;
        private bool fMerging;
        /// <summary>
        /// More merged records than this switch per-item events off in favour of a single Reset;
        /// starts at 100.
        /// </summary>
        private int fResetThreshold;

        // Methods
        public DABindingList(RemoteTable<T> aTable)
        {
            this.fPrevChange = -1;
            this.fModifiedList = new Dictionary<T, DeltaChange>();
            this.fResetThreshold = 100;
            this.fTable = aTable;
            // Registering lets the adapter call OnApplyChanges on this list, which empties the
            // tracked map.
            this.fTable.fDataAdapter.RegisterApplyChangesCallback(this);
            this.fIdentityProperties = new List<PropertyInfo>();
            this.LookForIdentities();
        }

        /// <summary>
        /// Clears only the per-item map, so the next edit to an already saved item starts a new
        /// change.
        /// </summary>
        void IDAApplyChangesCallback.OnApplyChanges(LinqDataAdapter aSender)
        {
            this.fModifiedList.Clear();
        }

        /// <summary>
        /// Raises ItemChanged for an item property change, or a full reset when the sender, the
        /// args or the property name is missing. Example: the item at index 3 changes twice; the
        /// first call finds 3 through IndexOf, and the second sees this[3] is the same reference
        /// and reuses 3 without a scan.
        /// </summary>
        private void Child_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.RaiseListChangedEvents)
            {
                if (((e == null) || (sender == null)) || string.IsNullOrEmpty(e.PropertyName))
                {
                    this.ResetBindings();
                }
                else
                {
                    T el = (T) sender;
                    // The range check covers a list that shrank since the index was cached.
                    if ((this.fPrevChange >= 0) && ((this.fPrevChange < this.Count)))
                    {
                        if (!ReferenceEquals(this[this.fPrevChange], el))
                        {
                            this.fPrevChange = -1;
                        }
                    }
                    else
                    {
                        this.fPrevChange = -1;
                    }
                    if (this.fPrevChange == -1)
                    {
                        this.fPrevChange = this.IndexOf(el);
                        // The item is no longer in the list, so its stale subscription is dropped
                        // and no event is raised.
                        if (this.fPrevChange == -1)
                        {
                            this.MonoRemoveNotify(sender);
                            return;
                        }
                    }
                    if (this.fMonoProps == null)
                    {
                        this.fMonoProps = TypeDescriptor.GetProperties(typeof(T));
                    }
                    // Find ignores case; a name with no matching descriptor passes a null
                    // descriptor, which OnListChanged then records as an update without a field
                    // name.
                    this.OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, this.fPrevChange, this.fMonoProps.Find(e.PropertyName, true)));
                }
            }
        }

        /// <summary>
        /// Clearing goes through base.ClearItems, not RemoveItem, so cleared items get no delete
        /// change; in Mono mode each item is unsubscribed first so it stops notifying this list.
        /// </summary>
        protected override void ClearItems()
        {
            if (!BindingListExtensions.UseMonoWorkaround)
            {
                base.ClearItems();
            }
            else
            {
                for (int i = 0; i < this.Count; i++)
                {
                    this.MonoRemoveNotify(this[i]);
                }
                base.ClearItems();
            }
        }

        /// <summary>
        /// Scans the list in order and returns the first non-null item whose every primary-key
        /// value equals the one on aOther, or -1.
        /// </summary>
        protected virtual int FindMatchingRecord(T aOther)
        {
            if (this.fIDProp == null)
            {
                List<PropertyInfo> list = new List<PropertyInfo>();
                list.AddRange(typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public));
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Length == 0)
                    {
                        list.RemoveAt(i);
                    }
                }
                this.fIDProp = list.ToArray();
            }
            for (int i = 0; i < this.Count; i++)
            {
                T item = this[i];
                bool matches = true;
                foreach (PropertyInfo info in this.fIDProp)
                {
                    object otherValue = info.GetValue(aOther, new object[0]);
                    object value = info.GetValue(item, new object[0]);
                    // A key differs when exactly one side is null or Equals is false; two nulls
                    // match, and boxed values such as 5 and 5 match through Equals.
                    if ((value == null) ? (otherValue != null) : ((otherValue == null) || !otherValue.Equals(value)))
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches && (item != null))
                {
                    return i;
                }
            }
            return -1;
        }

        protected void MonoAddNotify(object o)
        {
            INotifyPropertyChanged notifys = o as INotifyPropertyChanged;
            if (notifys != null)
            {
                notifys.PropertyChanged += new PropertyChangedEventHandler(this.Child_PropertyChanged);
            }
        }

        protected void MonoRemoveNotify(object o)
        {
            INotifyPropertyChanged notifys = o as INotifyPropertyChanged;
            if (notifys != null)
            {
                // Unsubscribing with a new delegate works because delegates compare equal by
                // target and method.
                notifys.PropertyChanged -= new PropertyChangedEventHandler(this.Child_PropertyChanged);
            }
        }

        /// <summary>
        /// Records one change per item in fModifiedList and the table's Changes, unless
        /// IgnoreChange is set. For an item already tracked, a second insert is ignored, an update
        /// copies the named field into the existing change, and a delete drops the pending change;
        /// an update is replaced by a table delete. Example: insert then delete leaves no change at
        /// all, so the row is never sent.
        /// </summary>
        protected void DoEnqueueChange(T anItem, string aField, ChangeType aCurrentChange)
        {
            if (!this.IgnoreChange)
            {
                DeltaChange change;
                if (this.fModifiedList.TryGetValue(anItem, out change))
                {
                    switch (aCurrentChange)
                    {
                        case ChangeType.Insert:
                            return;

                        case ChangeType.Update:
                            if (!string.IsNullOrEmpty(aField) && (this.fTable.fProperties != null))
                            {
                                // Property i and schema field i must describe the same column,
                                // because the match by property name is used to find the schema
                                // field name.
                                int length = this.fTable.fProperties.Length - 1;
                                for (int i = 0; i <= length; i++)
                                {
                                    if (this.fTable.fProperties[i].Name == aField)
                                    {
                                        int index = change.Delta.GetFieldIndexInValueArray(this.fTable.Schema.Fields[i].Name);
                                        if (index >= 0)
                                        {
                                            change.NewValues.set_Values(index, this.fTable.fProperties[i].GetValue(anItem, null));
                                        }
                                        // Stops at the first property with that name; a null or
                                        // unknown field name leaves the change's values as they
                                        // were.
                                        break;
                                    }
                                }
                            }
                            return;

                        case ChangeType.Delete:
                            // An existing delete stays as it is; a second delete is ignored.
                            if (change.Type != ChangeType.Delete)
                            {
                                this.fModifiedList.Remove(anItem);
                                this.fTable.Changes.Remove(change);
                                if (change.Type == ChangeType.Update)
                                {
                                    this.fModifiedList.Add(anItem, this.fTable.DeleteRow(anItem));
                                }
                            }
                            return;
                    }
                }
                else
                {
                    switch (aCurrentChange)
                    {
                        case ChangeType.Insert:
                            // While IgnoreChange is set, InsertRow's own change is removed from
                            // Changes. The change kept is UpdateRow's, relabelled Insert. Toggling
                            // the flag also raises Reset through the setter.
                            this.IgnoreChange = true;
                            try
                            {
                                change = this.fTable.InsertRow(anItem);
                                this.fTable.Changes.Remove(change);
                            }
                            finally
                            {
                                this.IgnoreChange = false;
                                change = this.fTable.UpdateRow(anItem);
                                change.Type = ChangeType.Insert;
                            }
                            break;

                        case ChangeType.Delete:
                            change = this.fTable.DeleteRow(anItem);
                            break;

                        // Any change type other than Insert or Delete is recorded as a plain
                        // update.
                        default:
                            change = this.fTable.UpdateRow(anItem);
                            break;
                    }
                    this.fModifiedList.Add(anItem, change);
                }
            }
        }

        protected void NotifyAction(T anItem, ChangeType aChange)
        {
            // Passes no field name, so an update through this path records the row without copying
            // a field into an existing change.
            this.DoEnqueueChange(anItem, null, aChange);
        }

        protected override void RemoveItem(int anIndex)
        {
            T item = this[anIndex];
            // The delete is recorded before the item leaves the list, while the item is still held
            // in item.
            this.NotifyAction(item, ChangeType.Delete);
            base.RemoveItem(anIndex);
            if (BindingListExtensions.UseMonoWorkaround)
            {
                this.MonoRemoveNotify(item);
            }
        }

        protected override void InsertItem(int index, T item)
        {
            // Identities are set before base.InsertItem because that raises ItemAdded.
            // OnListChanged then records the Insert change, which should already carry the key.
            this.SetIdenties(item);
            base.InsertItem(index, item);
            if (BindingListExtensions.UseMonoWorkaround)
            {
                this.MonoAddNotify(item);
            }
        }

        protected override void SetItem(int index, T item)
        {
            if (!BindingListExtensions.UseMonoWorkaround)
            {
                // base.SetItem raises ItemChanged, so the new item gets an update change and the
                // replaced item gets none.
                base.SetItem(index, item);
            }
            else
            {
                this.MonoRemoveNotify(this[index]);
                base.SetItem(index, item);
                this.MonoAddNotify(this[index]);
            }
        }

        /// <summary>
        /// Collects public properties whose first DataTypeAttribute (not inherited) says AutoInc or
        /// LargeAutoInc; properties without the attribute use default(DataType).
        /// </summary>
        private void LookForIdentities()
        {
            Type type = typeof(T);
            PropertyInfo[] properties = type.GetProperties();
            if (properties != null)
            {
                foreach (PropertyInfo info in properties)
                {
                    object[] customAttributes;
                    DataType dataTypeDefault = new DataType();
                    if ((customAttributes = info.GetCustomAttributes(typeof(DataTypeAttribute), false)).Length > 0)
                    {
                        dataTypeDefault = ((DataTypeAttribute) customAttributes[0]).DataType;
                    }
                    switch (dataTypeDefault)
                    {
                        case DataType.AutoInc:
                        case DataType.LargeAutoInc:
                            this.fIdentityProperties.Add(info);
                            break;

                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// ItemAdded becomes an Insert change and ItemChanged an Update change for the property
        /// named in the descriptor. Other event types are only forwarded.
        /// </summary>
        protected override void OnListChanged(ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    this.NotifyAction(this[e.NewIndex], ChangeType.Insert);
                    break;

                case ListChangedType.ItemChanged:
                    if (this.Contains(this[e.NewIndex]))
                    {
                        this.DoEnqueueChange(this[e.NewIndex], (e.PropertyDescriptor != null) ? e.PropertyDescriptor.Name : null, ChangeType.Update);
                    }
                    break;

                default:
                    break;
            }
            // Forwarded when IgnoreChange is off, or while merging; swallowed only when changes
            // are ignored outside a merge, as during the insert path of DoEnqueueChange.
            if (this.IgnoreChange ? this.fMerging : true)
            {
                base.OnListChanged(e);
            }
        }

        /// <summary>
        /// Withdraws every tracked change from the table's Changes and clears the map, so nothing
        /// edited through this list is sent.
        /// </summary>
        public void ResetChanges()
        {
            if (this.fModifiedList != null)
            {
                foreach (KeyValuePair<T, DeltaChange> pair in this.fModifiedList)
                {
                    this.fTable.Changes.Remove(pair.Value);
                }
            }
            this.fModifiedList.Clear();
        }

        /// <summary>
        /// The map is emptied only if this adapter calls back OnApplyChanges, that is, the one the
        /// list registered with.
        /// </summary>
        public void SaveChanges(LinqRemoteDataAdapter rda)
        {
            rda.ApplyChanges();
        }

        /// <summary>
        /// Fills each identity property that is still 0 with the table's next identity value; other
        /// values are kept, and properties neither int nor long are skipped. Example: a new item
        /// with Id 0 gets the next value, while Id 42 stays 42. The int path uses Convert.ToInt32,
        /// which throws OverflowException for values past the int range.
        /// </summary>
        public void SetIdenties(T anItem)
        {
            if (this.fIdentityProperties != null)
            {
                using (List<PropertyInfo>.Enumerator enumerator = this.fIdentityProperties.GetEnumerator())
                {
                    PropertyInfo info;
                    while (enumerator.MoveNext())
                    {
                        info = enumerator.Current;
                        if (info.PropertyType == typeof(int))
                        {
                            if (((int)info.GetValue(anItem, null)) == 0)
                            {
                                info.SetValue(anItem, Convert.ToInt32(this.fTable.fIdentity.GetNextValue()), null);
                            }
                            continue;
                        }
                        if (info.PropertyType == typeof(long))
                        {
                            if (((long)info.GetValue(anItem, null)) == 0L)
                            {
                                info.SetValue(anItem, this.fTable.fIdentity.GetNextValue(), null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds an existing item with the same primary key and copies every readable, writable
        /// non-key property from rec onto it; rec itself is not stored. Without a match, rec is
        /// added through InsertItem, so its identities get filled. Called outside MergeRecords,
        /// tracking is active and the add becomes an Insert change.
        /// </summary>
        public void MergeRecord(T rec)
        {
            if (this.fIDProp == null)
            {
                List<PropertyInfo> list = new List<PropertyInfo>();
                list.AddRange(typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public));
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Length == 0)
                    {
                        list.RemoveAt(i);
                    }
                }
                if (list.Count == 0)
                {
                    // A type with no PrimaryKeyAttribute property cannot be matched, so merging
                    // stops here.
                    throw new DAException("Cannot merge records without a primary key");
                }
                this.fIDProp = list.ToArray();
            }
            int index = this.FindMatchingRecord(rec);
            if (index != -1)
            {
                T existing = this[index];
                if (this.fAllProps == null)
                {
                    this.fAllProps = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
                }
                for (int i = 0; i < fAllProps.Length; i++)
                {
                    PropertyInfo info = fAllProps[i];
                    if (Array.IndexOf<PropertyInfo>(this.fIDProp, info) == -1)
                    {
                        if (info.CanWrite && info.CanRead)
                        {
                            info.SetValue(existing, info.GetValue(rec, new object[0]), new object[0]);
                        }
                    }
                }
            }
            else
            {
                base.Add(rec);
            }
        }

        /// <summary>
        /// Merges under a lock on this list with tracking suppressed, so merged data is not sent
        /// back as changes. Per-item events still pass because Merging is set. Example: with a
        /// threshold of 100, 150 records raise no per-item events and one Reset at the end, while
        /// 50 records raise events as they merge. A null array merges nothing but still toggles the
        /// flags.
        /// </summary>
        public void MergeRecords(T[] rec)
        {
            Monitor.Enter(this);
            try
            {
                // IgnoreChange is set before Merging, so the Reset raised by its setter is
                // swallowed.
                this.IgnoreChange = true;
                this.Merging = true;
                if ((rec != null) && (rec.Length > this.ResetThreshold))
                {
                    this.RaiseListChangedEvents = false;
                }
                try
                {
                    if (rec != null)
                    {
                        foreach (T item in rec)
                        {
                            this.MergeRecord(item);
                        }
                    }
                }
                finally
                {
                    // The finally restores tracking and events even when a merge throws, such as
                    // for a type with no key.
                    this.IgnoreChange = false;
                    this.Merging = false;
                    if ((rec != null) && (rec.Length > this.ResetThreshold))
                    {
                        this.RaiseListChangedEvents = true;
                        this.OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        // Properties
        protected bool Merging
        {
            get
            {
                return this.fMerging;
            }
            set
            {
                this.fMerging = value;
            }
        }

        public int ResetThreshold
        {
            get
            {
                return this.fResetThreshold;
            }
            set
            {
                this.fResetThreshold = value;
            }
        }

        /// <summary>
        /// Setting raises Reset only when the value actually changes. That Reset goes through
        /// OnListChanged's filter, so switching on outside a merge is silent, and switching off is
        /// passed to listeners.
        /// </summary>
        protected bool IgnoreChange
        {
            get
            {
                return this.fIgnoreChange;
            }
            set
            {
                if (this.fIgnoreChange != value)
                {
                    this.fIgnoreChange = value;
                    this.OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, null));
                }
            }
        }
    }
}
