// Stand-in for the Data Abstract framework: the schema model and its XML form (BranoMex.DataAbstract.Schema).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using BranoMex.Common.Collections;

namespace BranoMex.DataAbstract.Schema
{
    /// <summary>
    /// Models a data schema: data tables (plain, union and join) with their fields, SQL statements
    /// and parameters, plus commands, relationships and update rules, and maps CLR types to field
    /// data types and back, where any unmatched data type falls back to string. Schema looks up a
    /// dataset by name across its three table lists. It also stores itself as XML through
    /// SchemaXml, which walks the classes' public properties by reflection. When writing, simple
    /// values that differ from a new instance's values become attributes, multi-line strings become
    /// child elements, and lists become child elements holding one element per item, named by the
    /// item's class. When reading, each element fills an existing object, or a new one of the class
    /// the element names in this namespace.
    /// </summary>
    public enum DataType
    {
        Unknown, String, WideString, Memo, WideMemo, DateTime, Float, SingleFloat, Currency, Decimal,
        AutoInc, LargeAutoInc, SmallInt, Integer, LargeInt, Byte, Boolean, Blob, Guid
    }

    public enum BlobType { Unknown, Binary, Text }

    public enum AlignmentType { Left, Right, Center }

    public enum StatementType { Table, SQL, StoredProcedure }

    public enum RelationshipType { Foreign, Strict }

    public enum FailureBehaviorType { Ignore, Raise }

    public static class FieldUtils
    {
        public static DataType TypeToDataType(Type aType, bool aAutoInc)
        {
            switch (Type.GetTypeCode(aType))
            {
                case TypeCode.String: return DataType.WideString;
                case TypeCode.DateTime: return DataType.DateTime;
                case TypeCode.Double: return DataType.Float;
                case TypeCode.Single: return DataType.SingleFloat;
                case TypeCode.Decimal: return DataType.Decimal;
                case TypeCode.Int16: return DataType.SmallInt;
                case TypeCode.Int32: return aAutoInc ? DataType.AutoInc : DataType.Integer;
                case TypeCode.Int64: return aAutoInc ? DataType.LargeAutoInc : DataType.LargeInt;
                case TypeCode.Byte: return DataType.Byte;
                case TypeCode.Boolean: return DataType.Boolean;
            }
            if (aType == typeof(Guid))
                return DataType.Guid;
            if (aType == typeof(byte[]))
                return DataType.Blob;
            return DataType.Unknown;
        }

        internal static Type DataTypeToType(DataType aDataType)
        {
            switch (aDataType)
            {
                case DataType.DateTime: return typeof(DateTime);
                case DataType.Float: return typeof(double);
                case DataType.SingleFloat: return typeof(float);
                case DataType.Currency:
                case DataType.Decimal: return typeof(decimal);
                case DataType.SmallInt: return typeof(short);
                case DataType.AutoInc:
                case DataType.Integer: return typeof(int);
                case DataType.LargeAutoInc:
                case DataType.LargeInt: return typeof(long);
                case DataType.Byte: return typeof(byte);
                case DataType.Boolean: return typeof(bool);
                case DataType.Blob: return typeof(byte[]);
                case DataType.Guid: return typeof(Guid);
            }
            return typeof(string);
        }
    }

    public class SchemaElement : NamedObject
    {
        public string Description { get; set; }
    }

    public class BusinessSchemaElement : SchemaElement
    {
        public string BusinessClassID { get; set; }
    }

    public class SchemaBusinessRuleScript
    {
        public string Script { get; set; }
        public string ScriptLanguageStr { get; set; } = "JavaScript";
    }

    public class SchemaColumnMapping : NamedObject
    {
        public string DataTableField { get; set; }
        public string SQLOrigin { get; set; }
        public string TableField { get; set; }
    }

    public class SchemaSQLStatement : SchemaElement
    {
        public string Connection { get; set; }
        public string ConnectionType { get; set; }
        public string SQL { get; set; }
        public string TargetTable { get; set; }
        public bool Default { get; set; }
        public string StatementName { get; set; }
        public StatementType StatementType { get; set; }
        public string GeneratorName { get; set; }
        public NamedObjectCollection<SchemaColumnMapping> ColumnMappings { get; } = new NamedObjectCollection<SchemaColumnMapping>();
    }

    public class BaseField : BusinessSchemaElement
    {
        public DataType DataType { get; set; }
        public uint Size { get; set; }
        public BlobType BlobType { get; set; }
        public string GeneratorName { get; set; }
    }

    public class SchemaParameter : BaseField
    {
        public BranoMex.SDK.ParameterDirection Direction { get; set; }
    }

    public class SchemaField : BaseField
    {
        public bool Calculated { get; set; }
        public bool ServerCalculated { get; set; }
        public string DefaultValue { get; set; }
        public string CustomAttributes { get; set; }
        public string DictionaryEntry { get; set; }
        public string DisplayFormat { get; set; }
        public string DisplayLabel { get; set; }
        public int DisplayWidth { get; set; }
        public string EditFormat { get; set; }
        public string EditMask { get; set; }
        public bool InPrimaryKey { get; set; }
        public bool LogChanges { get; set; }
        public bool ReadOnly { get; set; }
        public string RegExpression { get; set; }
        public bool Required { get; set; }
        public bool ServerAutoRefresh { get; set; }
        public bool Visible { get; set; } = true;
        public string Expression { get; set; }
        public AlignmentType Alignment { get; set; }

        internal bool IsAutoInc
        {
            get { return DataType == DataType.AutoInc || DataType == DataType.LargeAutoInc; }
        }
    }

    /// <summary>The fields of a data table; "logged" fields (logged or in the primary key) make a delta's value arrays.</summary>
    public class SchemaFieldCollection : NamedObjectCollection<SchemaField>
    {
        public SchemaField Add(string aName)
        {
            var lField = new SchemaField { Name = aName };
            Add(lField);
            return lField;
        }

        /// <summary>Index of the field of this name (a field of another copy of the schema is found by its name).</summary>
        public new int IndexOf(SchemaField aField)
        {
            return IndexOfName(aField.Name);
        }

        public SchemaField[] GetPrimaryKeyFields()
        {
            return FindAll(a => a.InPrimaryKey).ToArray();
        }

        public SchemaField[] GetLoggedFields()
        {
            return FindAll(a => a.LogChanges || a.InPrimaryKey).ToArray();
        }

        public bool HasServerRefreshFields()
        {
            return Exists(a => a.ServerAutoRefresh);
        }

        public bool HasAutoIncFields()
        {
            return Exists(a => a.IsAutoInc);
        }
    }

    public class SQLSchemaElement : BusinessSchemaElement
    {
        public NamedObjectCollection<SchemaSQLStatement> Statements { get; } = new NamedObjectCollection<SchemaSQLStatement>();
        public NamedObjectCollection<SchemaParameter> Parameters { get; } = new NamedObjectCollection<SchemaParameter>();
        public string DynamicWhereXML { get; set; }
        public string CustomAttributes { get; set; }
        public bool IsPublic { get; set; } = true;
        public SchemaBusinessRuleScript BusinessRulesServer { get; set; }
    }

    public class SchemaCommand : SQLSchemaElement
    {
    }

    public class SchemaDataTable : SQLSchemaElement
    {
        public SchemaDataTable()
        {
        }

        /// <summary>A data table of the given name, added to aOwner's data tables when aOwner is given.</summary>
        public SchemaDataTable(string aName, Schema aOwner)
        {
            Name = aName;
            if (aOwner != null)
                aOwner.DataTables.Add(this);
        }

        public SchemaFieldCollection Fields { get; } = new SchemaFieldCollection();
        public bool ReadOnly { get; set; }
        public string InsertCommand { get; set; }
        public string UpdateCommand { get; set; }
        public string DeleteCommand { get; set; }
        public SchemaBusinessRuleScript BusinessRulesClient { get; set; }
    }

    public class SchemaUnionSourceTable : NamedObject
    {
        public NamedObjectCollection<SchemaColumnMapping> ColumnMappings { get; } = new NamedObjectCollection<SchemaColumnMapping>();
        public bool IsReadOnly { get; set; }
    }

    public class SchemaUnionDataTable : SchemaDataTable
    {
        public NamedObjectCollection<SchemaUnionSourceTable> SourceTables { get; } = new NamedObjectCollection<SchemaUnionSourceTable>();
        public string DefaultSourceTable { get; set; }

        public int DefaultSourceTableIndex
        {
            get { return SourceTables.IndexOfName(DefaultSourceTable); }
        }
    }

    public class SchemaJoinDataTable : SchemaDataTable
    {
    }

    public class SchemaRelationship : SchemaElement
    {
        public string MasterDataTableName { get; set; }
        public string MasterFields { get; set; }
        public string DetailDataTableName { get; set; }
        public string DetailFields { get; set; }
        public RelationshipType RelationshipType { get; set; }
    }

    public class SchemaUpdateRule : SchemaElement
    {
        public string DataTableName { get; set; }
        public bool DoInsert { get; set; }
        public bool DoUpdate { get; set; }
        public bool DoDelete { get; set; }
        public FailureBehaviorType FailureBehavior { get; set; }
    }

    public class Schema
    {
        public NamedObjectCollection<SchemaDataTable> DataTables { get; } = new NamedObjectCollection<SchemaDataTable>();
        public NamedObjectCollection<SchemaUnionDataTable> UnionDataTables { get; } = new NamedObjectCollection<SchemaUnionDataTable>();
        public NamedObjectCollection<SchemaJoinDataTable> JoinDataTables { get; } = new NamedObjectCollection<SchemaJoinDataTable>();
        public NamedObjectCollection<SchemaCommand> Commands { get; } = new NamedObjectCollection<SchemaCommand>();
        public NamedObjectCollection<SchemaRelationship> Relationships { get; } = new NamedObjectCollection<SchemaRelationship>();
        public NamedObjectCollection<SchemaUpdateRule> UpdateRules { get; } = new NamedObjectCollection<SchemaUpdateRule>();
        public int Version { get; set; }
        public string CustomAttributes { get; set; }

        /// <summary>The data table, union table or join table of this name (any case), or null.</summary>
        public SchemaDataTable FindDataset(string aName)
        {
            return DataTables.FindItem(aName) ?? UnionDataTables.FindItem(aName) ?? (SchemaDataTable)JoinDataTables.FindItem(aName);
        }

        /// <summary>Loads the schema's elements from the XML that SaveToXml writes (into an empty schema).</summary>
        public void LoadFromXml(string aXml)
        {
            var lDocument = new XmlDocument();
            lDocument.LoadXml(aXml);
            SchemaXml.Read(lDocument.DocumentElement, this);
        }

        public string SaveToXml()
        {
            return SchemaXml.ToXml(this);
        }
    }

    /// <summary>
    /// The XML form of the schema classes: an object is an element named by its class, its simple properties
    /// (other than their defaults) are attributes (child elements when multi-line), an object property is a child
    /// element named by the property, and a list property is a child element holding its items.
    /// </summary>
    internal static class SchemaXml
    {
        public static string ToXml(object aObject)
        {
            var lText = new StringWriter();
            using (var lWriter = XmlWriter.Create(lText, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                Write(lWriter, aObject.GetType().Name, aObject);
            return lText.ToString();
        }

        public static object FromXml(string aXml)
        {
            var lDocument = new XmlDocument();
            lDocument.LoadXml(aXml);
            return Read(lDocument.DocumentElement, null);
        }

        static bool IsSimple(Type aType)
        {
            return aType == typeof(string) || aType.IsPrimitive || aType.IsEnum;
        }

        static void Write(XmlWriter aWriter, string aElement, object aObject)
        {
            aWriter.WriteStartElement(aElement);
            object lDefaults = Activator.CreateInstance(aObject.GetType());
            var lProperties = aObject.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var lProperty in lProperties)
            {
                if (!lProperty.CanWrite || !IsSimple(lProperty.PropertyType))
                    continue;
                object lValue = lProperty.GetValue(aObject);
                string lText = Convert.ToString(lValue, CultureInfo.InvariantCulture);
                if (lValue != null && !lValue.Equals(lProperty.GetValue(lDefaults)) && !lText.Contains('\n'))
                    aWriter.WriteAttributeString(lProperty.Name, lText);
            }
            foreach (var lProperty in lProperties)
            {
                object lValue = lProperty.GetValue(aObject);
                if (lValue == null || lProperty.GetIndexParameters().Length > 0)
                    continue;
                if (lValue is IList lList)
                {
                    aWriter.WriteStartElement(lProperty.Name);
                    foreach (object lItem in lList)
                        Write(aWriter, lItem.GetType().Name, lItem);
                    aWriter.WriteEndElement();
                }
                else if (lValue is string lText && lText.Contains('\n'))
                    aWriter.WriteElementString(lProperty.Name, lText);
                else if (lProperty.CanWrite && !IsSimple(lProperty.PropertyType))
                    Write(aWriter, lProperty.Name, lValue);
            }
            aWriter.WriteEndElement();
        }

        static object ToValue(Type aType, string aText)
        {
            return aType.IsEnum ? Enum.Parse(aType, aText, true) : Convert.ChangeType(aText, aType, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads aElement into aObject; when aObject is null, creates the schema class the element names.</summary>
        internal static object Read(XmlElement aElement, object aObject)
        {
            if (aObject == null)
            {
                Type lType = typeof(Schema).Assembly.GetType(typeof(Schema).Namespace + "." + aElement.LocalName);
                if (lType == null)
                    throw new DAException("Unknown schema element '{0}'", aElement.LocalName);
                aObject = Activator.CreateInstance(lType);
            }
            Type lObjectType = aObject.GetType();
            foreach (XmlAttribute lAttribute in aElement.Attributes)
            {
                PropertyInfo lProperty = lObjectType.GetProperty(lAttribute.LocalName);
                if (lProperty != null && lProperty.CanWrite)
                    lProperty.SetValue(aObject, ToValue(lProperty.PropertyType, lAttribute.Value));
            }
            foreach (XmlNode lNode in aElement.ChildNodes)
            {
                PropertyInfo lProperty = lNode is XmlElement ? lObjectType.GetProperty(lNode.LocalName) : null;
                if (lProperty == null)
                    continue;
                object lValue = lProperty.GetValue(aObject);
                if (lValue is IList lList)
                {
                    foreach (XmlNode lItem in lNode.ChildNodes)
                        if (lItem is XmlElement)
                            lList.Add(Read((XmlElement)lItem, null));
                }
                else if (IsSimple(lProperty.PropertyType))
                    lProperty.SetValue(aObject, ToValue(lProperty.PropertyType, lNode.InnerText));
                else
                    lProperty.SetValue(aObject, Read((XmlElement)lNode, Activator.CreateInstance(lProperty.PropertyType)));
            }
            return aObject;
        }
    }
}
