using System;
using BranoMex.DataAbstract.Schema;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Names the remote table a class stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        readonly string fName;

        public TableNameAttribute(string aName)
        {
            fName = aName;
        }

        public string Name => 
            fName;
    }

    /// <summary>
    /// Names the field a property stands for, when it differs from the property's name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldNameAttribute : Attribute
    {
        readonly string fName;

        public FieldNameAttribute(string aName)
        {
            fName = aName;
        }

        public string Name => 
            fName;
    }

    /// <summary>
    /// Gives the field's data type, when it is not the one of the property's type (e.g. AutoInc).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataTypeAttribute : Attribute
    {
        readonly DataType fDataType;

        public DataTypeAttribute(DataType aDataType)
        {
            fDataType = aDataType;
        }

        public DataType DataType => 
            fDataType;
    }

    /// <summary>
    /// The marker attributes below carry no data; only their presence is read. With AllowMultiple
    /// at its default of false, each may appear at most once per property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ServerAutoRefreshAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class LogChangesAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnorePropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a property that holds a key of another (master) table: new master keys are copied into it on ApplyChanges.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RelationAttribute : Attribute
    {
        /// <summary>
        /// RelationTableName is matched against IRemoteTable.TableName in SyncRelatedFields, not
        /// against the CLR type name used as the table key. RelationFieldName names the field
        /// looked up in the master's change values.
        /// </summary>
        readonly string fRelationTableName;
        readonly string fRelationFieldName;

        public RelationAttribute(string aRelationTableName, string aRelationFieldName)
        {
            fRelationTableName = aRelationTableName;
            fRelationFieldName = aRelationFieldName;
        }

        public string RelationTableName => 
            fRelationTableName;

        public string RelationFieldName => 
            fRelationFieldName;
    }

    public class LinqException : Exception
    {
        public LinqException(string aMessage)
            : base(aMessage)
        {
        }

        public LinqException(string aMessage, Exception anInnerException)
            : base(aMessage, anInnerException)
        {
        }
    }
}
