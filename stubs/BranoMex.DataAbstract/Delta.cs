// Stand-in for the Data Abstract framework: deltas (a table's pending changes) and their changes.
using System;
using System.Collections;
using System.Collections.Generic;
using BranoMex.DataAbstract.Schema;

namespace BranoMex.DataAbstract
{
    public enum ChangeType { Insert, Update, Delete }

    public enum ChangeStatus { Pending, Resolved, Failed, Confirmed }

    /// <summary>
    /// The changes of one table. Each change holds old and new value arrays over the table's logged fields
    /// (the fields that are logged or in the primary key, in schema order).
    /// </summary>
    public class Delta : IEnumerable<DeltaChange>, ICloneable
    {
        private List<DeltaChange> fChanges = new List<DeltaChange>();
        private SchemaField[] fLoggedFields;
        private int fNextChangeID = 1;

        public Delta(SchemaDataTable aSchema)
        {
            Schema = aSchema;
            Name = aSchema.Name;
            fLoggedFields = aSchema.Fields.GetLoggedFields();
        }

        public string Name { get; set; }
        public SchemaDataTable Schema { get; private set; }
        public bool IsReduced { get; set; }
        public List<DeltaChange> Changes { get { return fChanges; } }
        public int Count { get { return fChanges.Count; } }
        /// <summary>The fields the value arrays hold, in their order.</summary>
        internal SchemaField[] LoggedFields { get { return fLoggedFields; } }

        /// <summary>An id no change of this delta has yet.</summary>
        public int CurrentChangeID { get { return fNextChangeID; } }

        public int GetFieldIndexInValueArray(string aName)
        {
            return Array.FindIndex(fLoggedFields, a => String.Equals(a.Name, aName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a new pending change with the given id.</summary>
        public DeltaChange Add(int aChangeID)
        {
            return Add(new DeltaChange(this, aChangeID));
        }

        /// <summary>Adds an existing change (of this or another copy of the delta) to this delta.</summary>
        public DeltaChange Add(DeltaChange aChange)
        {
            aChange.Delta = this;
            fChanges.Add(aChange);
            fNextChangeID = Math.Max(fNextChangeID, aChange.ChangeID + 1);
            return aChange;
        }

        public bool Remove(DeltaChange aChange)
        {
            return fChanges.Remove(aChange);
        }

        public void RemoveAt(int aIndex)
        {
            fChanges.RemoveAt(aIndex);
        }

        public int IndexOf(DeltaChange aChange)
        {
            return fChanges.IndexOf(aChange);
        }

        public void Clear()
        {
            fChanges.Clear();
        }

        /// <summary>Drops the updates that change no value.</summary>
        public void RemoveUnnecessaryChanges()
        {
            fChanges.RemoveAll(a => a.Type == ChangeType.Update && !a.HasChangedValues());
        }

        public object Clone()
        {
            var lResult = new Delta(Schema) { Name = Name, IsReduced = IsReduced };
            foreach (DeltaChange lChange in fChanges)
                lResult.Add(lChange.Clone());
            return lResult;
        }

        public IEnumerator<DeltaChange> GetEnumerator()
        {
            return fChanges.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return fChanges.GetEnumerator();
        }
    }

    public class DeltaChange : IRowHelper
    {
        /// <summary>A value array of a change, indexed by position or by field name.</summary>
        public class ValuesIndexer
        {
            private DeltaChange fOwner;
            private object[] fValues;

            internal ValuesIndexer(DeltaChange aOwner, int aCount)
            {
                fOwner = aOwner;
                fValues = new object[aCount];
            }

            internal object[] Array { get { return fValues; } }

            /// <summary>The indexer itself, so that both Values[int] and Values[string] read and write.</summary>
            public ValuesIndexer Values { get { return this; } }

            public object this[int aIndex]
            {
                get { return fValues[aIndex]; }
                set { fValues[aIndex] = value; }
            }

            public object this[string aName]
            {
                get { return fValues[IndexOf(aName)]; }
                set { fValues[IndexOf(aName)] = value; }
            }

            public object get_Values(int aIndex) { return this[aIndex]; }
            public object get_Values(string aName) { return this[aName]; }
            public void set_Values(int aIndex, object aValue) { this[aIndex] = aValue; }
            public void set_Values(string aName, object aValue) { this[aName] = aValue; }

            private int IndexOf(string aName)
            {
                int lIndex = fOwner.Delta.GetFieldIndexInValueArray(aName);
                if (lIndex < 0)
                    throw new DAException("Field '{0}' is not logged in delta '{1}'", aName, fOwner.Delta.Name);
                return lIndex;
            }
        }

        internal DeltaChange(Delta aDelta, int aChangeID)
        {
            Delta = aDelta;
            ChangeID = aChangeID;
            OldValues = new ValuesIndexer(this, aDelta.LoggedFields.Length);
            NewValues = new ValuesIndexer(this, aDelta.LoggedFields.Length);
            // a new change has no key yet: its auto-increment values start at 0
            for (int i = 0; i < Count; i++)
                if (aDelta.LoggedFields[i].IsAutoInc)
                    NewValues[i] = aDelta.LoggedFields[i].DataType == DataType.AutoInc ? (object)0 : (object)0L;
        }

        public Delta Delta { get; internal set; }
        public int ChangeID { get; set; }
        public ChangeType Type { get; set; }
        public ChangeStatus Status { get; set; }
        public string Message { get; set; }
        public ValuesIndexer OldValues { get; private set; }
        public ValuesIndexer NewValues { get; private set; }
        public int Count { get { return OldValues.Array.Length; } }

        internal bool HasChangedValues()
        {
            for (int i = 0; i < Count; i++)
                if (get_Changed(i))
                    return true;
            return false;
        }

        internal DeltaChange Clone()
        {
            var lResult = new DeltaChange(Delta, ChangeID) { Type = Type, Status = Status, Message = Message };
            OldValues.Array.CopyTo(lResult.OldValues.Array, 0);
            NewValues.Array.CopyTo(lResult.NewValues.Array, 0);
            return lResult;
        }

        #region IRowHelper: the change's row (previous = old values, current = new values)
        public string TableName { get { return Delta.Name; } }
        public int FieldCount { get { return Count; } }
        public object get_PreviousValues(int aIndex) { return OldValues[aIndex]; }
        public object get_PreviousValues(string aName) { return OldValues[aName]; }
        public object get_CurrentValues(int aIndex) { return NewValues[aIndex]; }
        public object get_CurrentValues(string aName) { return NewValues[aName]; }
        public void set_CurrentValues(int aIndex, object aValue) { NewValues[aIndex] = aValue; }
        public void set_CurrentValues(string aName, object aValue) { NewValues[aName] = aValue; }
        public DataType get_FieldType(int aIndex) { return Delta.LoggedFields[aIndex].DataType; }
        public string get_FieldName(int aIndex) { return Delta.LoggedFields[aIndex].Name; }
        public bool get_Changed(int aIndex) { return !Object.Equals(OldValues[aIndex], NewValues[aIndex]); }
        public bool get_Changed(string aName) { return !Object.Equals(OldValues[aName], NewValues[aName]); }
        #endregion
    }
}
