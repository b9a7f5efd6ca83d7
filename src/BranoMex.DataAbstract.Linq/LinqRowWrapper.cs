/*
 * Exposes one object of T as an IRowHelper. Field names are resolved through the table schema to
 * the property at the same position, and values are read and written by reflection. Previous
 * values are always null and every field reports changed, so each field is treated as new data
 * with no original value.
 */
namespace BranoMex.DataAbstract.Linq
{
    using global::System;
    using global::System.Collections;
    using BranoMex.DataAbstract.Linq;
    using BranoMex.DataAbstract.Schema;
    using global::System.ComponentModel;
    using global::System.Data;
    using global::System.Data.Common;
    using global::System.Drawing;
    using global::System.Runtime.CompilerServices;

    internal class LinqRowWrapper<T> : IRowHelper
    {
        // Fields
        private IRemoteTable fTable;
        private T fData;

        // Methods
        public LinqRowWrapper(IRemoteTable aTable, T aData)
        {
            this.fTable = aTable;
            this.fData = aData;
        }

        // Properties
        public string TableName
        {
            get
            {
                return this.fTable.TableName;
            }
        }

        public object get_PreviousValues(int index)
        {
            return null;
        }

        public object get_CurrentValues(string index)
        {
            // Relies on Properties and Schema.Fields listing columns in the same order, since the
            // schema index selects the property.
            return this.fTable.Properties[this.fTable.Schema.Fields.IndexOfName(index)].GetValue(this.fData, null);
        }

        public void set_CurrentValues(string index, object value)
        {
            this.fTable.Properties[this.fTable.Schema.Fields.IndexOfName(index)].SetValue(this.fData, value, null);
        }

        public object get_PreviousValues(string index)
        {
            return null;
        }

        /// <summary>
        /// The integer overloads index Properties directly, while FieldType and FieldName index
        /// Schema.Fields, so position n must mean the same column in both.
        /// </summary>
        public object get_CurrentValues(int index)
        {
            return this.fTable.Properties[index].GetValue(this.fData, null);
        }

        public void set_CurrentValues(int index, object value)
        {
            this.fTable.Properties[index].SetValue(this.fData, value, null);
        }

        public DataType get_FieldType(int index)
        {
            return this.fTable.Schema.Fields[index].DataType;
        }

        public string get_FieldName(int index)
        {
            return this.fTable.Schema.Fields[index].Name;
        }

        public int FieldCount
        {
            get
            {
                return this.fTable.Schema.Fields.Count;
            }
        }

        /// <summary>
        /// Both overloads report true for any index, since no original values are kept.
        /// </summary>
        public bool get_Changed(int index)
        {
            return true;
        }

        public bool get_Changed(string index)
        {
            return true;
        }
    }
}
