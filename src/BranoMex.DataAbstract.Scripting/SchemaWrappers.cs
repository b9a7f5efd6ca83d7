/*
 * Exposes schema objects and where-expression nodes through wrapper classes whose lowercase
 * properties and methods read and write the wrapped object directly, so every change lands on the
 * underlying object rather than on a copy held by the wrapper. Where wrappers keep the node in the
 * inherited fWhere field and cast it to the concrete expression type on every access. Schema
 * wrappers implement ISchemaWrapper, whose Native property hands back the wrapped object.
 * SchemaListWrapper sits between wrappers and collections: items are wrapped when read and
 * unwrapped through Native when written, so callers see wrappers while the lists receive native
 * objects.
 */
using System;

namespace BranoMex.DataAbstract.Scripting
{
	/// <exclude/>
public class WhereParameterWrapper : WhereBuilderWrapper
	{
		/// <summary>
		/// Every member casts fWhere to ParameterExpression, so wrapping any other node type
		/// succeeds here but throws InvalidCastException on the first property access.
		/// </summary>
		internal WhereParameterWrapper(BranoMex.DataAbstract.Expressions.WhereExpression aWhere) : base(aWhere)
		{
		}

		public string name
		{
			get
			{
				// The cast happens on each read, so the value reflects changes made to the node
				// through any other reference.
				return ((BranoMex.DataAbstract.Expressions.ParameterExpression)(fWhere)).ParameterName;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.ParameterExpression)(fWhere)).ParameterName = value;
			}
		}
		public int size
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.ParameterExpression)(fWhere)).Size;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.ParameterExpression)(fWhere)).Size = value;
			}
		}
		/// <summary>
		/// Reads give the enum member name via ToString; writes go through Enum.Parse with
		/// ignoreCase true, so the casing of the name does not matter, while an unknown name throws
		/// ArgumentException and leaves Type unchanged.
		/// </summary>
		public string type
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.ParameterExpression)(fWhere)).Type.ToString();
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.ParameterExpression)(fWhere)).Type = (BranoMex.DataAbstract.Schema.DataType)Enum.Parse(typeof(BranoMex.DataAbstract.Schema.DataType), value, true);
			}
		}
	}
	/// <exclude/>
public class WhereConstantWrapper : WhereParameterWrapper
	{
		/// <summary>
		/// name, size and type are inherited and cast to ParameterExpression, while value casts to
		/// ConstantExpression, so the wrapped node must be castable to both types for all members
		/// to work.
		/// </summary>
		internal WhereConstantWrapper(BranoMex.DataAbstract.Expressions.WhereExpression aWhere) : base(aWhere)
		{
		}

		/// <summary>
		/// The value passes through as object with no conversion in either direction.
		/// </summary>
		public object value
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.ConstantExpression)(fWhere)).Value;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.ConstantExpression)(fWhere)).Value = value;
			}
		}
	}
	/// <exclude/>
public class WhereFieldWrapper : WhereBuilderWrapper
	{
		/// <summary>
		/// table and field cast fWhere to FieldExpression on each access, with the same
		/// InvalidCastException rule as the other node wrappers.
		/// </summary>
		internal WhereFieldWrapper(BranoMex.DataAbstract.Expressions.WhereExpression aWhere) : base(aWhere)
		{
		}

		public string table
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.FieldExpression)(fWhere)).TableName;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.FieldExpression)(fWhere)).TableName = value;
			}
		}
		public string field
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.FieldExpression)(fWhere)).FieldName;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.FieldExpression)(fWhere)).FieldName = value;
			}
		}
	}
	/// <exclude/>
public class WhereMacroWrapper : WhereBuilderWrapper
	{
		/// <summary>
		/// The wrapper object is handed to MacroExpression.Add as given; unlike
		/// SchemaListWrapper.add, nothing is unwrapped here.
		/// </summary>
		public void add(WhereBuilderWrapper val)
		{
			((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere)).Add(val);
		}
		/// <summary>
		/// Index checking and its exceptions come from MacroExpression.RemoveAt; nothing is
		/// validated in this method.
		/// </summary>
		public void removeAt(int no)
		{
			((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere)).RemoveAt(no);
		}
		public void insert(int no, WhereBuilderWrapper val)
		{
			((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere)).Insert(no, val);
		}
		internal WhereMacroWrapper(BranoMex.DataAbstract.Expressions.WhereExpression aWhere) : base(aWhere)
		{
		}

		/// <summary>
		/// count is read-only; the item list is changed only through add, insert, removeAt or the
		/// indexer.
		/// </summary>
		public int count
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere)).Count;
			}
			
		}
		/// <summary>
		/// IndexerName changes the indexer's metadata name from Item to items, so callers that
		/// cannot use index syntax reach it as a property named items.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("items")]
		public WhereBuilderWrapper this[int no]
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere))[no];
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere))[no] = value;
			}
		}
		public string name
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere)).Name;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.MacroExpression)(fWhere)).Name = value;
			}
		}
	}
	/// <exclude/>
public class WhereBetweenWrapper : WhereBuilderWrapper
	{
		/// <summary>
		/// value maps to the node's Expression member rather than to a member named Value; lower
		/// and upper map directly.
		/// </summary>
		internal WhereBetweenWrapper(BranoMex.DataAbstract.Expressions.WhereExpression aWhere) : base(aWhere)
		{
		}

		public WhereBuilderWrapper lower
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.BetweenExpression)(fWhere)).Lower;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.BetweenExpression)(fWhere)).Lower = value;
			}
		}
		public WhereBuilderWrapper upper
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.BetweenExpression)(fWhere)).Upper;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.BetweenExpression)(fWhere)).Upper = value;
			}
		}
		public WhereBuilderWrapper value
		{
			get
			{
				return ((BranoMex.DataAbstract.Expressions.BetweenExpression)(fWhere)).Expression;
			}
			set
			{
                ((BranoMex.DataAbstract.Expressions.BetweenExpression)(fWhere)).Expression = value;
			}
		}
	}
	/// <exclude/>
public class SchemaWrapper
	{
		/// <summary>
		/// Each list wrapper below is created once in the constructor and the same instance is
		/// returned on every read.
		/// </summary>
		private SchemaListWrapper fupdateRules;
		private SchemaListWrapper fRelationships;
		private SchemaListWrapper fcommands;
		private SchemaListWrapper fDatatables;
		private BranoMex.DataAbstract.Schema.Schema fSchema;
		/// <summary>
		/// Update rules, relationships and commands are wrapped as the schema's own collections, so
		/// adding or removing through those wrappers changes the schema itself.
		/// </summary>
		internal SchemaWrapper(BranoMex.DataAbstract.Schema.Schema aSchema)
		{
			fSchema = aSchema;
			fupdateRules = new SchemaListWrapper(aSchema.UpdateRules);
			fRelationships = new SchemaListWrapper(aSchema.Relationships);
			fcommands = new SchemaListWrapper(aSchema.Commands);
			// Data tables are copied into a new list in this order: plain tables, then union
			// tables, then join tables; two plain, one union and one join table give indexes 0–1,
			// 2 and 3. Because this copy is built once here, add and removeAt on dataTables leave
			// the schema unchanged, and tables added to the schema later do not appear.
			System.Collections.Generic.List<BranoMex.DataAbstract.Schema.SchemaDataTable> all = new System.Collections.Generic.List<BranoMex.DataAbstract.Schema.SchemaDataTable>();
			all.AddRange(aSchema.DataTables);
			// The union and join collections may be null and are then skipped; DataTables is read
			// without a null check.
			if (aSchema.UnionDataTables != null)
			{
				foreach (BranoMex.DataAbstract.Schema.SchemaUnionDataTable i in aSchema.UnionDataTables)
				{
					all.Add(i);
				}
			}
			if (aSchema.JoinDataTables != null)
			{
				foreach (BranoMex.DataAbstract.Schema.SchemaJoinDataTable i in aSchema.JoinDataTables)
				{
					all.Add(i);
				}
			}
			fDatatables = new SchemaListWrapper(all);
		}

		/// <summary>
		/// The SchemaCommand from FindItem becomes a new wrapper through SchemaCommandWrapper's
		/// implicit operator, so each call returns a fresh wrapper.
		/// </summary>
		public SchemaCommandWrapper findCommand(string aName)
		{
			return fSchema.Commands.FindItem(aName);
		}

		/// <summary>
		/// Searches through the schema's FindDataset, not the dataTables copy, so edits made to
		/// that copy do not affect the result; SchemaDataTableWrapper's implicit operator wraps
		/// what is found.
		/// </summary>
		public SchemaDataTableWrapper findDataTable(string aName)
		{
			return fSchema.FindDataset(aName);
		}

		public SchemaListWrapper dataTables
		{
			get
			{
				return fDatatables;
			}
			
		}
		public SchemaListWrapper commands
		{
			get
			{
				return fcommands;
			}
		}
		public SchemaListWrapper relationships
		{
			get
			{
				return fRelationships;
			}
		}
		public SchemaListWrapper updateRules
		{
			get
			{
				return fupdateRules;
			}
		}
		/// <summary>
		/// version and customAttributes forward straight to the schema with no validation.
		/// </summary>
		public int version
		{
			get
			{
				return fSchema.Version;
			}
			set
			{
                fSchema.Version = value;
			}
		}
		public string customAttributes
		{
			get
			{
				return fSchema.CustomAttributes;
			}
			set
			{
                fSchema.CustomAttributes = value;
			}
		}
	}
	/// <exclude/>
public class SchemaListWrapper : ISchemaWrapper
	{
		/// <summary>
		/// This list is also returned as the wrapper's Native, so a list wrapper passed to another
		/// list's add is stored as the raw list.
		/// </summary>
		internal System.Collections.IList fList;
		public SchemaListWrapper(System.Collections.IList aList)
		{
			fList = aList;
		}

		/// <summary>
		/// Unwraps before storing, so the list receives the native object when given a wrapper; any
		/// other value, including null, is stored as given.
		/// </summary>
		public void add(object aitem)
		{
			fList.Add(SchemaListWrapper.Unwrap(aitem));
		}
		public void removeAt(int no)
		{
			fList.RemoveAt(no);
		}
		/// <summary>
		/// Returns the first item, wrapped, whose Name equals aName under ordinal, case-sensitive
		/// string equality; a missing name or a null list gives null. The foreach casts every item
		/// to INamedObject, so an item of another type reached before a match throws
		/// InvalidCastException.
		/// </summary>
		public object find(string aName)
		{
			if (fList != null)
				foreach (BranoMex.Common.Collections.INamedObject obj in fList)
				{
					if (obj.Name == aName)
						return this.Wrap(obj);
				}
			return null;
		}
		/// <summary>
		/// Checks run in order and the first match wins; union and join tables pass the
		/// SchemaDataTable test and become SchemaDataTableWrapper. Wrappers come back unchanged,
		/// unknown types and null give null, and a Delta is wrapped with null as its first
		/// argument. Each call builds a new wrapper, so reading one index twice gives two distinct
		/// wrappers over one native object.
		/// </summary>
		public virtual object Wrap(object o)
		{
			if (o is ISchemaWrapper)
				return o;
			else if (o is BranoMex.DataAbstract.Schema.SchemaDataTable)
				return new SchemaDataTableWrapper(o as BranoMex.DataAbstract.Schema.SchemaDataTable);
			else if (o is BranoMex.DataAbstract.Schema.SchemaCommand)
				return new SchemaCommandWrapper(o as BranoMex.DataAbstract.Schema.SchemaCommand);
			else if (o is BranoMex.DataAbstract.Schema.SchemaRelationship)
				return new SchemaRelationshipWrapper(o as BranoMex.DataAbstract.Schema.SchemaRelationship);
			else if (o is BranoMex.DataAbstract.Schema.SchemaUpdateRule)
				return new SchemaUpdateRuleWrapper(o as BranoMex.DataAbstract.Schema.SchemaUpdateRule);
			else if (o is BranoMex.DataAbstract.Schema.SchemaField)
				return new SchemaFieldWrapper(o as BranoMex.DataAbstract.Schema.SchemaField);
			else if (o is BranoMex.DataAbstract.Schema.SchemaParameter)
				return new SchemaParameterWrapper(o as BranoMex.DataAbstract.Schema.SchemaParameter);
			else if (o is BranoMex.DataAbstract.Schema.SchemaSQLStatement)
				return new SchemaSQLStatementWrapper(o as BranoMex.DataAbstract.Schema.SchemaSQLStatement);
			else if (o is BranoMex.DataAbstract.Schema.SchemaColumnMapping)
				return new SchemaColumnMappingWrapper(o as BranoMex.DataAbstract.Schema.SchemaColumnMapping);
			else if (o is BranoMex.DataAbstract.Schema.SchemaUnionSourceTable)
				return new SchemaUnionSourceTableWrapper(o as BranoMex.DataAbstract.Schema.SchemaUnionSourceTable);
			else if (o is Delta)
				return new DeltaWrapper(null, o as Delta);
			return null;
		}
		/// <summary>
		/// Null and plain objects come back unchanged; only ISchemaWrapper instances are replaced
		/// by their Native object.
		/// </summary>
		public static object Unwrap(object o)
		{
			var w = o as ISchemaWrapper;
			return o is ISchemaWrapper ? w.Native : o;
		}
		object ISchemaWrapper.Native
		{
			get
			{
				return fList;
			}
		}
		public int count
		{
			get
			{
				return fList.Count;
			}
			
		}
		/// <summary>
		/// Reads wrap and writes unwrap, matching add; index range checks are left to the
		/// underlying IList.
		/// </summary>
		public object this[int i]
		{
			get
			{
				return this.Wrap(fList[i]);
			}
			set
			{
				fList[i] = SchemaListWrapper.Unwrap(value);
			}
		}
	}
	/// <exclude/>
public class SchemaSQLElementWrapper
	{
		private SchemaListWrapper fparameters;
		private SchemaListWrapper fstatements;
		private BranoMex.DataAbstract.Schema.SQLSchemaElement fElement;
		/// <summary>
		/// The getter parses the where XML on every read, so edits to the returned builder are not
		/// saved until it is assigned back; the setter serializes with ToXmlString, and assigning
		/// null or a wrapper without a node sets the XML to null.
		/// </summary>
		public WhereBuilderWrapper whereBuilder
		{
			get
			{
				return BranoMex.DataAbstract.Expressions.WhereExpression.FromString(where);
			}
			set
			{
                where = value == null || value.fWhere == null ? null : value.fWhere.ToXmlString();
			}
		}
		/// <summary>
		/// statements and parameters are wrapped once here over the element's own lists, so edits
		/// through them change the element.
		/// </summary>
		public SchemaSQLElementWrapper(BranoMex.DataAbstract.Schema.SQLSchemaElement aElement)
		{
			fElement = aElement;
			fstatements = new SchemaListWrapper(fElement.Statements);
			fparameters = new SchemaListWrapper(fElement.Parameters);
		}

		public SchemaListWrapper statements
		{
			get
			{
				return fstatements;
			}
			
		}
		public SchemaListWrapper parameters
		{
			get
			{
				return fparameters;
			}
			
		}
		/// <summary>
		/// This is the same XML string that whereBuilder parses on read and replaces on write.
		/// </summary>
		public string where
		{
			get
			{
				return fElement.DynamicWhereXML;
			}
			set
			{
                fElement.DynamicWhereXML = value;
			}
		}
		public string customAttributes
		{
			get
			{
				return fElement.CustomAttributes;
			}
			set
			{
                fElement.CustomAttributes = value;
			}
		}
		/// <summary>
		/// The @ escape lets the property be named public; it maps to IsPublic.
		/// </summary>
		public bool @public
		{
			get
			{
				return fElement.IsPublic;
			}
			set
			{
                fElement.IsPublic = value;
			}
		}
		public string businessClassID
		{
			get
			{
				return fElement.BusinessClassID;
			}
			set
			{
                fElement.BusinessClassID = value;
			}
		}
		public string description
		{
			get
			{
				return fElement.Description;
			}
			set
			{
                fElement.Description = value;
			}
		}
		public string name
		{
			get
			{
				return fElement.Name;
			}
			set
			{
                fElement.Name = value;
			}
		}
	}
	/// <exclude/>
public class SchemaCommandWrapper : SchemaSQLElementWrapper, ISchemaWrapper
	{
		private BranoMex.DataAbstract.Schema.SchemaCommand fCommand;
		public SchemaCommandWrapper(BranoMex.DataAbstract.Schema.SchemaCommand aCommand) : base(aCommand)
		{
			fCommand = aCommand;
		}

		/// <summary>
		/// Builds a new wrapper on each conversion; findCommand relies on this to return a
		/// SchemaCommand as a SchemaCommandWrapper.
		/// </summary>
		public static implicit operator SchemaCommandWrapper(BranoMex.DataAbstract.Schema.SchemaCommand aType)
		{
			return new SchemaCommandWrapper(aType);
		}

		object ISchemaWrapper.Native
		{
			get
			{
				return fCommand;
			}
		}
		/// <summary>
		/// A constant tag that tells command wrappers apart from data table wrappers, whose kind is
		/// datatable or uniondatatable.
		/// </summary>
		public string kind
		{
			get
			{
				return "command";
			}
		}
	}
	/// <exclude/>
public class SchemaDataTableWrapper : SchemaSQLElementWrapper, ISchemaWrapper
	{
		private SchemaListWrapper fsourceTables;
		private SchemaListWrapper ffields;
		private BranoMex.DataAbstract.Schema.SchemaDataTable fDatatable;
		/// <summary>
		/// Fields are always wrapped; sourceTables is set only for union tables and stays null for
		/// every other table.
		/// </summary>
		public SchemaDataTableWrapper(BranoMex.DataAbstract.Schema.SchemaDataTable aDatatable) : base(aDatatable)
		{
			fDatatable = aDatatable;
			ffields = new SchemaListWrapper(aDatatable.Fields);
			if (fDatatable is BranoMex.DataAbstract.Schema.SchemaUnionDataTable)
				fsourceTables = new SchemaListWrapper((fDatatable as BranoMex.DataAbstract.Schema.SchemaUnionDataTable).SourceTables);
		}

		public static implicit operator SchemaDataTableWrapper(BranoMex.DataAbstract.Schema.SchemaDataTable aType)
		{
			return new SchemaDataTableWrapper(aType);
		}

		object ISchemaWrapper.Native
		{
			get
			{
				return fDatatable;
			}
		}
		public bool readOnly
		{
			get
			{
				return fDatatable.ReadOnly;
			}
			set
			{
                fDatatable.ReadOnly = value;
			}
		}
		public SchemaListWrapper fields
		{
			get
			{
				return ffields;
			}
			
		}
		public string updateCommand
		{
			get
			{
				return fDatatable.UpdateCommand;
			}
			set
			{
                fDatatable.UpdateCommand = value;
			}
		}
		public string deleteCommand
		{
			get
			{
				return fDatatable.DeleteCommand;
			}
			set
			{
                fDatatable.DeleteCommand = value;
			}
		}
		public string insertCommand
		{
			get
			{
				return fDatatable.InsertCommand;
			}
			set
			{
                fDatatable.InsertCommand = value;
			}
		}
		/// <summary>
		/// Plain and join tables both report datatable; only union tables report uniondatatable.
		/// </summary>
		public string kind
		{
			get
			{
				return fDatatable is BranoMex.DataAbstract.Schema.SchemaUnionDataTable ? "uniondatatable" : "datatable";
			}
		}
		public SchemaListWrapper sourceTables
		{
			get
			{
				return fsourceTables;
			}
			
		}
		/// <summary>
		/// Valid only on union tables: for any other table the as cast yields null and the access
		/// throws NullReferenceException. defaultSourceTableIndex below follows the same rule.
		/// </summary>
		public string defaultSourceTable
		{
			get
			{
				return (fDatatable as BranoMex.DataAbstract.Schema.SchemaUnionDataTable).DefaultSourceTable;
			}
			set
			{
                (fDatatable as BranoMex.DataAbstract.Schema.SchemaUnionDataTable).DefaultSourceTable = value;
			}
		}
		public int defaultSourceTableIndex
		{
			get
			{
				return (fDatatable as BranoMex.DataAbstract.Schema.SchemaUnionDataTable).DefaultSourceTableIndex;
			}
			
		}
	}
	/// <exclude/>
public class SchemaUnionSourceTableWrapper : ISchemaWrapper
	{
		private SchemaListWrapper fColumnMappings;
		private BranoMex.DataAbstract.Schema.SchemaUnionSourceTable fOrigin;
		/// <summary>
		/// Column mappings are wrapped once over the source table's own list; name has no setter
		/// here.
		/// </summary>
		public SchemaUnionSourceTableWrapper(BranoMex.DataAbstract.Schema.SchemaUnionSourceTable aValue)
		{
			fOrigin = aValue;
			fColumnMappings = new SchemaListWrapper(aValue.ColumnMappings);
		}

		object ISchemaWrapper.Native
		{
			get
			{
				return fOrigin;
			}
		}
		public string name
		{
			get
			{
				return fOrigin.Name;
			}
		}
		public SchemaListWrapper columnMappings
		{
			get
			{
				return fColumnMappings;
			}
			
		}
		public bool isReadOnly
		{
			get
			{
				return fOrigin.IsReadOnly;
			}
			set
			{
                fOrigin.IsReadOnly = value;
			}
		}
	}
	/// <exclude/>
public class SchemaBaseField : ISchemaWrapper
	{
		/// <summary>
		/// Shared base for field and parameter wrappers; subclasses cast fField to their concrete
		/// type for the members they add.
		/// </summary>
		internal BranoMex.DataAbstract.Schema.BaseField fField;
		public SchemaBaseField(BranoMex.DataAbstract.Schema.BaseField aValue)
		{
			fField = aValue;
		}

		object ISchemaWrapper.Native
		{
			get
			{
				return fField;
			}
		}
		public string businessClassID
		{
			get
			{
				return fField.BusinessClassID;
			}
			set
			{
                fField.BusinessClassID = value;
			}
		}
		public string description
		{
			get
			{
				return fField.Description;
			}
			set
			{
                fField.Description = value;
			}
		}
		public string name
		{
			get
			{
				return fField.Name;
			}
			set
			{
                fField.Name = value;
			}
		}
		/// <summary>
		/// Uses the same case-insensitive Enum.Parse rule as WhereParameterWrapper.type; blobType
		/// below follows it too.
		/// </summary>
		public string dataType
		{
			get
			{
				return fField.DataType.ToString();
			}
			set
			{
                fField.DataType = (BranoMex.DataAbstract.Schema.DataType)Enum.Parse(typeof(BranoMex.DataAbstract.Schema.DataType), value, true);
			}
		}
		/// <summary>
		/// Size is unsigned underneath and is cast without a range check: in an unchecked context a
		/// value of -1 is stored as 4294967295, and a stored size above int.MaxValue reads back
		/// negative.
		/// </summary>
		public int size
		{
			get
			{
				return (int)fField.Size;
			}
			set
			{
                fField.Size = (uint)value;
			}
		}
		public string blobType
		{
			get
			{
				return fField.BlobType.ToString();
			}
			set
			{
                fField.BlobType = (BranoMex.DataAbstract.Schema.BlobType)Enum.Parse(typeof(BranoMex.DataAbstract.Schema.BlobType), value, true);
			}
		}
		public string generatorName
		{
			get
			{
				return fField.GeneratorName;
			}
			set
			{
                fField.GeneratorName = value;
			}
		}
	}
	/// <exclude/>
public class SchemaParameterWrapper : SchemaBaseField
	{
		/// <summary>
		/// Accepts any BaseField, but direction casts to SchemaParameter and throws
		/// InvalidCastException for other fields; the inherited members work for any BaseField.
		/// </summary>
		public SchemaParameterWrapper(BranoMex.DataAbstract.Schema.BaseField aValue) : base(aValue)
		{
		}

		/// <summary>
		/// Parses into BranoMex.SDK.ParameterDirection ignoring case; an unknown name throws
		/// ArgumentException and leaves Direction unchanged.
		/// </summary>
		public string direction
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaParameter)fField).Direction.ToString();
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaParameter)fField).Direction = (BranoMex.SDK.ParameterDirection)Enum.Parse(typeof(BranoMex.SDK.ParameterDirection), value, true);
			}
		}
	}
	/// <exclude/>
public class SchemaFieldWrapper : SchemaBaseField
	{
		/// <summary>
		/// Accepts any BaseField, yet every member declared below casts to SchemaField and throws
		/// InvalidCastException for other types; inherited members still work.
		/// </summary>
		public SchemaFieldWrapper(BranoMex.DataAbstract.Schema.BaseField aValue) : base(aValue)
		{
		}

		public bool calculated
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).Calculated;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).Calculated = value;
			}
		}
		public bool serverCalculated
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).ServerCalculated;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).ServerCalculated = value;
			}
		}
		public string defaultValue
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).DefaultValue;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).DefaultValue = value;
			}
		}
		public string customAttributes
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).CustomAttributes;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).CustomAttributes = value;
			}
		}
		public string dictionaryEntry
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).DictionaryEntry;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).DictionaryEntry = value;
			}
		}
		public string displayFormat
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).DisplayFormat;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).DisplayFormat = value;
			}
		}
		public string displayLabel
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).DisplayLabel;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).DisplayLabel = value;
			}
		}
		public int displayWidth
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).DisplayWidth;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).DisplayWidth = value;
			}
		}
		public string editFormat
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).EditFormat;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).EditFormat = value;
			}
		}
		public string editMask
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).EditMask;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).EditMask = value;
			}
		}
		public bool inPrimaryKey
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).InPrimaryKey;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).InPrimaryKey = value;
			}
		}
		public bool logChanges
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).LogChanges;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).LogChanges = value;
			}
		}
		public bool readOnly
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).ReadOnly;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).ReadOnly = value;
			}
		}
		public string regExpression
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).RegExpression;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).RegExpression = value;
			}
		}
		public bool required
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).Required;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).Required = value;
			}
		}
		public bool serverAutoRefresh
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).ServerAutoRefresh;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).ServerAutoRefresh = value;
			}
		}
		public bool visible
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).Visible;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).Visible = value;
			}
		}
		public string expression
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).Expression;
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).Expression = value;
			}
		}
		/// <summary>
		/// Alignment uses the same case-insensitive enum parsing as the other enum-valued strings.
		/// </summary>
		public string alignment
		{
			get
			{
				return ((BranoMex.DataAbstract.Schema.SchemaField)fField).Alignment.ToString();
			}
			set
			{
                ((BranoMex.DataAbstract.Schema.SchemaField)fField).Alignment = (BranoMex.DataAbstract.Schema.AlignmentType)Enum.Parse(typeof(BranoMex.DataAbstract.Schema.AlignmentType), value, true);
			}
		}
	}
	/// <exclude/>
public class SchemaSQLStatementWrapper : ISchemaWrapper
	{
		private BranoMex.DataAbstract.Schema.SchemaSQLStatement fStatement;
		private SchemaListWrapper fColumnMappings;
		/// <summary>
		/// Column mappings are wrapped once over the statement's own list, so edits through
		/// columnMappings change the statement.
		/// </summary>
		public SchemaSQLStatementWrapper(BranoMex.DataAbstract.Schema.SchemaSQLStatement aStatement)
		{
			fStatement = aStatement;
			fColumnMappings = new SchemaListWrapper(fStatement.ColumnMappings);
		}

		object ISchemaWrapper.Native
		{
			get
			{
				return fStatement;
			}
		}
		public string connection
		{
			get
			{
				return fStatement.Connection;
			}
			set
			{
                fStatement.Connection = value;
			}
		}
		public string sql
		{
			get
			{
				return fStatement.SQL;
			}
			set
			{
                fStatement.SQL = value;
			}
		}
		public string name
		{
			get
			{
				return fStatement.Name;
			}
			set
			{
                fStatement.Name = value;
			}
		}
		public string description
		{
			get
			{
				return fStatement.Description;
			}
			set
			{
                fStatement.Description = value;
			}
		}
		public string targetTable
		{
			get
			{
				return fStatement.TargetTable;
			}
			set
			{
                fStatement.TargetTable = value;
			}
		}
		public string connectionType
		{
			get
			{
				return fStatement.ConnectionType;
			}
			set
			{
                fStatement.ConnectionType = value;
			}
		}
		/// <summary>
		/// The @ escape lets the property be named default; it maps to the statement's Default
		/// flag.
		/// </summary>
		public bool @default
		{
			get
			{
				return fStatement.Default;
			}
			set
			{
                fStatement.Default = value;
			}
		}
		public string statementName
		{
			get
			{
				return fStatement.StatementName;
			}
			set
			{
                fStatement.StatementName = value;
			}
		}
		/// <summary>
		/// statementType follows the same case-insensitive enum parsing, throwing ArgumentException
		/// on an unknown name.
		/// </summary>
		public string statementType
		{
			get
			{
				return fStatement.StatementType.ToString();
			}
			set
			{
                fStatement.StatementType = (BranoMex.DataAbstract.Schema.StatementType)Enum.Parse(typeof(BranoMex.DataAbstract.Schema.StatementType), value, true);
			}
		}
		public string generatorName
		{
			get
			{
				return fStatement.GeneratorName;
			}
			set
			{
                fStatement.GeneratorName = value;
			}
		}
		public SchemaListWrapper columnMappings
		{
			get
			{
				return fColumnMappings;
			}
			
		}
	}
	/// <exclude/>
public class SchemaColumnMappingWrapper : ISchemaWrapper
	{
		private BranoMex.DataAbstract.Schema.SchemaColumnMapping fColumn;
		/// <summary>
		/// Every property below reads and writes the mapping directly, with no conversion or
		/// validation.
		/// </summary>
		public SchemaColumnMappingWrapper(BranoMex.DataAbstract.Schema.SchemaColumnMapping aColumn)
		{
			fColumn = aColumn;
		}

		object ISchemaWrapper.Native
		{
			get
			{
				return fColumn;
			}
		}
		public string name
		{
			get
			{
				return fColumn.Name;
			}
			set
			{
                fColumn.Name = value;
			}
		}
		public string dataTableField
		{
			get
			{
				return fColumn.DataTableField;
			}
			set
			{
                fColumn.DataTableField = value;
			}
		}
		public string sqlOrigin
		{
			get
			{
				return fColumn.SQLOrigin;
			}
			set
			{
                fColumn.SQLOrigin = value;
			}
		}
		public string tableField
		{
			get
			{
				return fColumn.TableField;
			}
			set
			{
                fColumn.TableField = value;
			}
		}
	}
}
