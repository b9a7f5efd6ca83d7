/*
 * Presents server-side data objects to EcmaScript code through lowercase members. DeltaWrapper and
 * DeltaWrapperRow expose a Delta and its changes. Row wrappers are built lazily, and their list
 * must stay index-aligned with the delta's changes. RowWrapper and RowHelperRowWrapper turn script
 * property access, by field name or by a numeric string, into reads and writes on old or new value
 * arrays. TableRequestWrapper reads and writes request fields according to the request subclass it
 * holds. WhereBuilderWrapper and its subclasses wrap where-expression trees and convert implicitly
 * in both directions, so scripts can build and edit filters.
 */
using BranoMex.DataAbstract.Expressions;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Server;
using BranoMex.Script.EcmaScript;
using System;
using System.Collections.Generic;
using System.Data;

namespace BranoMex.DataAbstract.Scripting
{
  /// <summary>
  /// Script view of one Delta. fItems holds one slot per change, in the same order as
  /// fDelta.Changes, so every removal or clear must be applied to both lists.
  /// </summary>
  public class DeltaWrapper : ISchemaWrapper
  {
    private Delta fDelta;
    /// <summary>
    /// Cursor for nextRow; -1 means it sits before the first change.
    /// </summary>
    private int fIndex;
    /// <summary>
    /// Used by DeltaWrapperRow.originalRow to read the row that is currently stored for a change.
    /// </summary>
    internal LocalDataAdapter fLDA;

    [System.Runtime.CompilerServices.IndexerName("item")]
    public DeltaWrapperRow this[int i]
    { 
      // Creates the row wrapper on first access and caches it, so repeated reads return the same
      // object together with its cached originalRow and finalRow.
      get
      {
        if (fItems[i] == null)
          fItems[i] = new DeltaWrapperRow(this, fDelta.Changes[i]);
        return fItems[i];
      }
    }

    private List<DeltaWrapperRow> fItems = new List<DeltaWrapperRow>();

    internal DeltaWrapper(LocalDataAdapter aLDA, Delta aDelta)
    {
      fLDA = aLDA;
      fIndex = -1;
      fDelta = aDelta;

      // Adds one empty slot per existing change, so that position i in fItems matches change i.
      for (int i = 0; i <= aDelta.Count - 1; i++)
      {
        fItems.Add(null);
      }
    }

    /// <summary>
    /// Removes the row from the wrapper list and the change from the delta at the same position,
    /// which keeps the two aligned.
    /// </summary>
    internal void remove(DeltaWrapperRow aRow)
    {
      int idx = fItems.IndexOf(aRow);
      fItems.RemoveAt(idx);
      fDelta.RemoveAt(idx);
    }

    /// <summary>
    /// Creates a change under the delta's current change ID and appends its wrapper straight away
    /// instead of leaving an empty slot.
    /// </summary>
    public DeltaWrapperRow addChange()
    {
      DeltaWrapperRow result;
      DeltaChange dc =  fDelta.Add(fDelta.CurrentChangeID);
      result = new DeltaWrapperRow(this, dc);
      fItems.Add(result);
      return result;
    }
    
    public void reset()
    {
      fIndex = -1;
    }
    
    /// <summary>
    /// With count 2 after reset, successive calls return row 0, then row 1, and then Undefined;
    /// once past the end, fIndex no longer moves.
    /// </summary>
    public object nextRow()
    {
      if (fIndex + 1 >= count)
        return Undefined.Instance;
      fIndex++;
      return this[fIndex];
    }

    public void removeUnnecessaryChanges()
    {
      fDelta.RemoveUnnecessaryChanges();
    }

    public DeltaFieldWrapper getField(int no)
    {
      return new DeltaFieldWrapper(no, fDelta.Schema.Fields[no]);
    }   

    /// <summary>
    /// A numeric string is taken as a position, so "2" gives field 2; any other string is resolved
    /// by name through the schema's field list.
    /// </summary>
    public DeltaFieldWrapper getField(string no)
    {
      int i;
      if (!Int32.TryParse(no, out i))
        i = fDelta.Schema.Fields.IndexOfName(no);
      return this.getField(i);
    }   

    public int count
    {
      get { return fDelta.Count; }
    }

    public string name
    {
      get { return fDelta.Name; }
    }

    public int fieldCount
    {
      get { return fDelta.Schema.Fields.Count; }
    }

    public int currentChangeID
    {
      get { return fDelta.CurrentChangeID; }
    }

    public bool isReduced
    {
      get
      {
        return fDelta.IsReduced;
      }

      set
      {
        fDelta.IsReduced = value;
      }
    }

    /// <summary>
    /// Clears the wrapper cache and the delta together, so both lists stay empty and aligned.
    /// </summary>
    public void discard()
    {
      fItems.Clear();
      fDelta.Clear();
    }

    /// <summary>
    /// Lets host code reach the Delta behind this script object.
    /// </summary>
    object ISchemaWrapper.Native
    {
      get { return fDelta; }
    }
  }
  
  /// <summary>
  /// Read-only description of one schema field and its position; type is the name of the field's
  /// DataType value.
  /// </summary>
  public class DeltaFieldWrapper
  {
    private SchemaField fSchema;
    private int fIndex;

    public DeltaFieldWrapper(int aIndex, SchemaField aSchema)
    {
      fIndex = aIndex;
      fSchema = aSchema;
    }

    public string name
    {
      get
      {
        return fSchema.Name;
      }
    }

    public int index
    {
      get
      {
        return fIndex;
      }
    }

    public string type
    {
      get
      {
        return fSchema.DataType.ToString();
      }
    }
  }

  /// <summary>
  /// Exposes one value array of a change as a script object, the old values when aOld is true and
  /// the new values otherwise. Reads and writes go straight to the change's arrays.
  /// </summary>
  public class RowWrapper : EcmaScriptObject
  {
    private DeltaChange fChange;
    private bool fOld;

    public RowWrapper(DeltaChange aChange, bool aOld)
      : base(null)
    {
      fOld = aOld;
      fChange = aChange;
    }

    /// <summary>
    /// Numeric property names index the array directly, so "0" reads position 0 without any lookup.
    /// Other names are mapped to an array position by the delta.
    /// </summary>
    public override object Get(string aName)
    {
      int i;
      if (!Int32.TryParse(aName, out i))
        i = fChange.Delta.GetFieldIndexInValueArray(aName);      
      return this.GetIndex(i);
    }

    public override object GetIndex(int aIndex)
    {
        if (fOld)
        return this.fChange.OldValues[aIndex];
      else
        return this.fChange.NewValues[aIndex];
    }

    public override object Put(string aName, object aValue)
    {
      int i;
      if (!Int32.TryParse(aName, out i))
        i = fChange.Delta.GetFieldIndexInValueArray(aName);      
      return PutIndex(i, aValue);
    }
   
    /// <summary>
    /// A script undefined is stored as null. Writes always return null.
    /// </summary>
    public override object PutIndex(int aIndex, object aValue)
    {
      if (aValue == Undefined.Instance)
        aValue = null;
      if (fOld)
        this.fChange.OldValues[aIndex] = aValue;
      else
        this.fChange.NewValues[aIndex] = aValue;
      return null;
    }
  } 

  /// <summary>
  /// Script row for one change. It keeps separate old-value and new-value views, and it computes
  /// originalRow and finalRow on demand and caches them.
  /// </summary>
  public class DeltaWrapperRow
  {
    private DeltaWrapper fDelta;
    private DeltaChange fChange;
    private RowWrapper fOld;
    private RowWrapper fNew;
    private SelectResultRow fOrgRow;
    private object fFinalRow;

    [System.Runtime.CompilerServices.IndexerName("item")]
    public object this[int no]
    {
      // Delete changes read OldValues because they carry no new values; Insert and Update read
      // NewValues; any other change type reads as null.
      get
      {
        switch (fChange.Type)
        {
          case ChangeType.Delete:
            return fChange.OldValues[no];
          case ChangeType.Insert:
          case ChangeType.Update:
            return fChange.NewValues[no];
        }
        return null;
      }
      // Writes go to the same array the getter reads; for any other change type the write is
      // ignored.
      set
      {
        if (value == Undefined.Instance)
          value = null;
        switch (fChange.Type)
        {
          case ChangeType.Delete:
            this.fChange.OldValues[no] = value;
            break;
          case ChangeType.Insert:
          case ChangeType.Update:
            this.fChange.NewValues[no] = value;
            break;
        }
      }
    }

    [System.Runtime.CompilerServices.IndexerName("item")]
    public object this[string no]
    {
      // Uses the same rule as RowWrapper.Get: a numeric string is a position, and any other string
      // is resolved to a value-array position.
      get
      {
        int i;
        if (!Int32.TryParse(no, out i))
          i = fChange.Delta.GetFieldIndexInValueArray(no);      
        return this[i];
      }
      set
      {
        int i;
        if (!Int32.TryParse(no, out i))
          i = fChange.Delta.GetFieldIndexInValueArray(no);      
        this[i] = value;
      }
    }

    /// <summary>
    /// Reads the stored row by building an equality filter on the old value of each primary-key
    /// field, joined with And; keys A=1 and B=2 give (A = 1) And (B = 2). Inserts have no stored
    /// row and give Undefined. A result is cached only when a row is found, so a miss runs the
    /// query again on the next access.
    /// </summary>
    public object originalRow
    {
      get
      {
        if (fOrgRow != null)
          return fOrgRow;
        if (this.fChange.Type == ChangeType.Insert)
          return Undefined.Instance;
        WhereExpression where = null;
        foreach (SchemaField sf in this.fChange.Delta.Schema.Fields)
        {
          if (!sf.InPrimaryKey)
            continue;
          BinaryExpression be = new BinaryExpression(
            new FieldExpression(sf.Name),
            new ConstantExpression(this.fChange.OldValues[sf.Name]),
            BinaryOperator.Equal
          );
          if (where == null)
            where = be;
          else
            where = new BinaryExpression(where, be, BinaryOperator.And);
        }
        // A schema with no key fields cannot identify its stored row, so it raises an error
        // instead of filling without a filter.
        if (where == null)
          throw new Exception("No primary key defined for " + this.fChange.Delta.Schema.Name);
        
        // here we're cutting corners and using the scripting LocalDataAdapter in a non-scripted environment.
        DataTable lTable = new DataTable();
        // The table name tells the adapter which table of the delta to fill.
        lTable.TableName = fDelta.name;
        fDelta.fLDA.Fill(lTable, where, true);
        // No matching row means the stored record is gone, which is reported as Undefined.
        if (lTable.Rows.Count == 0)
          return Undefined.Instance;
        fOrgRow = new SelectResultRow(lTable.Rows[0]);
        return fOrgRow;
      }
    }

    /// <summary>
    /// Describes the row as it will be after this change is applied. Deletes give Undefined, and
    /// that result is cached. Inserts give the new values. Updates lay the change over the stored
    /// row through FinalRowWrapper.
    /// </summary>
    public object finalRow
    {
      get
      {
        if (fFinalRow != null)
          return fFinalRow;
        if (fChange.Type == ChangeType.Delete)
        {
          fFinalRow = Undefined.Instance;
          return fFinalRow;
        }
        // The insert and missing-original results are not cached, so each access runs these checks
        // again, and for updates this includes the query.
        if (fChange.Type == ChangeType.Insert)
          return fNew;
        SelectResultRow lOriginal = originalRow as SelectResultRow;
        if (lOriginal == null)
          return fNew;
        fFinalRow = new FinalRowWrapper(lOriginal.fRow, fChange);       
        return fFinalRow;
      }
    }

    /// <summary>
    /// Both value views are created up front and share this change.
    /// </summary>
    internal DeltaWrapperRow(DeltaWrapper aDelta, DeltaChange aChange)
    {
      fDelta = aDelta;
      fChange = aChange;
      fOld = new RowWrapper(fChange, true);
      fNew = new RowWrapper(fChange, false);
    }

    /// <summary>
    /// Assigning true switches the change type; assigning false leaves it as it is. The same holds
    /// for isUpdate and isDelete.
    /// </summary>
    public bool isInsert
    {
      get
      {
        return fChange.Type == ChangeType.Insert;
      }
      set
      {
        if (value)
          fChange.Type = ChangeType.Insert;
      }
    }

    public bool isUpdate
    {
      get
      {
        return fChange.Type == ChangeType.Update;
      }      
      set
      {
        if (value)
          fChange.Type = ChangeType.Update;
      }
    }

    public bool isDelete
    {
      get
      {
        return fChange.Type == ChangeType.Delete;
      }
      set
      {
        if (value)
          fChange.Type = ChangeType.Delete;
      }
    }

    public bool failed
    {
      get
      {
        return fChange.Status == ChangeStatus.Failed;
      }
    }

    public string error
    {
      get
      {
        return fChange.Message;
      }
    }

    public DeltaWrapper table
    {
      get
      {
        return fDelta;
      }
    }

    public int changeID
    {
      get
      {
        return fChange.ChangeID;
      }
    }

    /// <summary>
    /// Removes this change from the delta through its owner. Every later row then moves down one
    /// position.
    /// </summary>
    public void discard()
    {        
      fDelta.remove(this);
    }

    public int count
    {
      get
      {
        return fChange.Count;
      }
    }

    public RowWrapper oldValues
    {
      get
      {
        return fOld;
      }
    }

    public RowWrapper newValues
    {
      get
      {
        return fNew;
      }
    }
  }
  
  /// <summary>
  /// Script view of an IRowHelper. The indexers read and write current values, and a numeric string
  /// is treated as a field position.
  /// </summary>
  public class RowHelperWrapper
  {
    private RowHelperRowWrapper foldValues;
    private RowHelperRowWrapper fnewValues;

    private IRowHelper fRow;

    public RowFieldInfo get_field(int no)
    {
      return new RowFieldInfo(fRow, no);
    }   

    public bool get_changed(int no)
    {
      return fRow.get_Changed(no);
    } 

    /// <summary>
    /// "3" checks field 3; any other string is passed on as a field name.
    /// </summary>
    public bool get_changed(string no)
    {
      int i;
      if (Int32.TryParse(no, out i))
        return fRow.get_Changed(i);
      return fRow.get_Changed(no);
    }
   
    [System.Runtime.CompilerServices.IndexerName("item")]
    public object this[int no]
    {
      set
      {
        fRow.set_CurrentValues(no, value);
      }
      get
      {
        return fRow.get_CurrentValues(no);
      }
    }

    [System.Runtime.CompilerServices.IndexerName("item")]
    public object this[string no]
    {
      set
      {
        int i;
        if (Int32.TryParse(no, out i))
          fRow.set_CurrentValues(i, value);
        else
          fRow.set_CurrentValues(no, value);
      }
      get
      {
        int i;
        if (Int32.TryParse(no, out i))
          return fRow.get_CurrentValues(i);
        return fRow.get_CurrentValues(no);
      }
    }
   
    public string table
    {
      get
      {
        return fRow.TableName;
      }
    }

    public int count
    {
      get
      {
        return fRow.FieldCount;
      }
    }

    public RowHelperWrapper(IRowHelper aRow)
    {
      fRow = aRow;
      fnewValues = new RowHelperRowWrapper(aRow, false);
      foldValues = new RowHelperRowWrapper(aRow, true);
    }

    public RowHelperRowWrapper oldValues
    {
      get
      {
        return foldValues;
      }
    }

    public RowHelperRowWrapper newValues
    {
      get
      {
        return fnewValues;
      }
    }
  }


  /// <summary>
  /// Exposes either the previous or the current values of an IRowHelper as a script object. Only
  /// the current-values view accepts writes.
  /// </summary>
  public class RowHelperRowWrapper : EcmaScriptObject
  {
    private IRowHelper fRow;
    private bool fOld;

    public RowHelperRowWrapper(IRowHelper aChange, bool aOld)
      : base(null)
    {
      fOld = aOld;
      fRow = aChange;
    }

    /// <summary>
    /// A numeric name goes through GetIndex; any other name reads by field name from the selected
    /// set of values.
    /// </summary>
    public override object Get(string aName)
    {
      int i;
      if (Int32.TryParse(aName, out i))
        return GetIndex(i);
      if (fOld)
        return this.fRow.get_PreviousValues(aName);
      return this.fRow.get_CurrentValues(aName);
    }
    
    public override object GetIndex(int aIndex)
    {
      if (fOld)
        return this.fRow.get_PreviousValues(aIndex);
      return this.fRow.get_CurrentValues(aIndex);
    }


    /// <summary>
    /// On the old-values view the assignment is dropped and the stored previous value is returned.
    /// On the new-values view the value is written and returned, with undefined turned into null.
    /// </summary>
    public override object Put(string aName, object aValue)
    {
      int i;
      if (Int32.TryParse(aName, out i))
        return PutIndex(i, aValue);
      if (aValue == Undefined.Instance)
        aValue = null;
      if (fOld)
        aValue = this.fRow.get_PreviousValues(aName);
      else
        this.fRow.set_CurrentValues(aName, aValue);
      return aValue;
    }
   
    public override object PutIndex(int aIndex, object aValue)
    {
      if (aValue == Undefined.Instance)
        aValue = null;
      if (fOld)
        aValue = this.fRow.get_PreviousValues(aIndex);
      else
        this.fRow.set_CurrentValues(aIndex, aValue);
      return aValue;
    }
  }
   
  /// <summary>
  /// The field's name and type are fetched from the row helper on each access rather than stored.
  /// </summary>
  public class RowFieldInfo
  {
    private int fIndex;
    private IRowHelper fRow;

    public RowFieldInfo(IRowHelper aRow, int aIndex)
    {
      fIndex = aIndex;
      fRow = aRow;
    }

    public string name
    {
      get
      {
        return fRow.get_FieldName(fIndex);
      }
    }

    public int index
    {
      get
      {
        return fIndex;
      }
    }

    public string type
    {
      get
      {
        return fRow.get_FieldType(fIndex).ToString();
      }
    }
  }

    /// <summary>
    /// Holds the base request. Members that need a newer request first check its subclass: the
    /// where members need V5 and sql needs V6. On an older request their getters return null or 0
    /// and their setters do nothing.
    /// </summary>
    public class TableRequestWrapper
    {
        private TableRequestInfo fV4;

        /// <summary>
        /// The XML where clause is parsed into an expression, and the implicit conversion wraps it
        /// in the subclass that matches its kind.
        /// </summary>
        public WhereBuilderWrapper whereBuilder
        {
            get
            {
                TableRequestInfoV5 V5 = fV4 as TableRequestInfoV5;
                if (V5 != null)
                    return WhereExpression.FromXmlNode(V5.WhereClause);
                else
                    return WhereExpression.FromXmlNode(null);
            }
            set
            {
                TableRequestInfoV5 V5 = fV4 as TableRequestInfoV5;
                if (V5 != null)
                    V5.WhereClause = value.fWhere.ToXmlNode();
            }
        }

        /// <summary>
        /// Gives the where clause as raw XML text; the setter parses text through
        /// WhereExpression.FromString.
        /// </summary>
        public string @where
        {
            get
            {
                TableRequestInfoV5 V5 = fV4 as TableRequestInfoV5;
                if (V5 != null)
                    return V5.WhereClause == null ? null : V5.WhereClause.OuterXml;
                else
                    return null;
            }
            // Assigning null clears the where clause.
            set
            {
                TableRequestInfoV5 V5 = fV4 as TableRequestInfoV5;
                if (V5 != null)
                    if (value == null)
                        V5.WhereClause = null;
                    else
                        V5.WhereClause = WhereExpression.FromString(value).ToXmlNode();
            }
        }

        public string sql
        {
            get
            {
                TableRequestInfoV6 V6 = fV4 as TableRequestInfoV6;
                return V6 == null ? null : V6.Sql;
            }
            set
            {
                TableRequestInfoV6 V6 = fV4 as TableRequestInfoV6;
                if (V6 != null)
                    V6.Sql = value;
            }
        }

        /// <summary>
        /// Returns 0 when the request is not V5 or has no dynamic field names.
        /// </summary>
        public int dynSelectFieldCount
        {
            get
            {
                TableRequestInfoV5 V5 = fV4 as TableRequestInfoV5;
                string[] names = V5 == null ? null : (V5.DynamicSelectFieldNames);
                return names == null ? 0 : (names.Length);
            }
        }

        /// <summary>
        /// Returns null when no names are available; an index outside the array throws from the
        /// array access.
        /// </summary>
        public string dynSelectField(int i)
        {
            TableRequestInfoV5 V5 = fV4 as TableRequestInfoV5;
            string[] names = V5 == null ? null : (V5.DynamicSelectFieldNames);
            return names == null ? null : (names[i]);
        }

        internal TableRequestWrapper(TableRequestInfo Req)
        {
            fV4 = Req;
        }

        public string userFilter
        {
            get
            {
                return fV4.UserFilter;
            }
            set
            {
                fV4.UserFilter = value;
            }
        }

        /// <summary>
        /// Reads entry i of the request's parameter array; parameterCount gives the valid range.
        /// </summary>
        public string parameterName(int i)
        {
            return fV4.Parameters[i].Name;
        }

        public object parameterValue(int i)
        {
            return fV4.Parameters[i].Value;
        }

        public bool includeSchema
        {
            get
            {
                return fV4.IncludeSchema;
            }
            set
            {
                fV4.IncludeSchema = value;
            }
        }

        public int maxRecords
        {
            get
            {
                return fV4.MaxRecords;
            }
            set
            {
                fV4.MaxRecords = value;
            }
        }

        public int parameterCount
        {
            get
            {
                DataParameter[] P = fV4.Parameters;
                return P == null ? 0 : P.Length;
            }
        }
    }
    
    /// <summary>
    /// Base wrapper around a WhereExpression. It also serves directly for Null-kind expressions,
    /// and its static factories let scripts build filter trees.
    /// </summary>
    public class WhereBuilderWrapper
    {
    internal WhereExpression fWhere;

    internal WhereBuilderWrapper(WhereExpression aWhere)
    {
      fWhere = aWhere;
    }

    /// <summary>
    /// Picks the wrapper subclass from the expression's Kind, so scripts get members that fit that
    /// node. A null input gives null, and an unlisted kind throws NotSupportedException.
    /// </summary>
    internal static WhereBuilderWrapper CreateWrapper(WhereExpression data)
    {
      if (data == null)
        return null;
      switch (data.Kind)
      {
        case WhereKind.Between:
          return new WhereBetweenWrapper(data);
        case WhereKind.Binary:
          return new WhereBinaryWrapper(data);
        case WhereKind.Constant:
          return new WhereConstantWrapper(data);
        case WhereKind.Field:
          return new WhereFieldWrapper(data);
        case WhereKind.List:
          return new WhereListWrapper(data);
        case WhereKind.Macro:
          return new WhereMacroWrapper(data);
        case WhereKind.Null:
          return new WhereBuilderWrapper(data);
        case WhereKind.Parameter:
          return new WhereParameterWrapper(data);
        case WhereKind.Unary:
          return new WhereUnaryWrapper(data);
      }
      throw new NotSupportedException();
    }

    /// <summary>
    /// Every factory below returns an expression node, and this conversion wraps it by kind on
    /// return.
    /// </summary>
    public static implicit operator WhereBuilderWrapper(WhereExpression aType)
    {
      return CreateWrapper(aType);
    }
 
    /// <summary>
    /// Unwrapping is null-tolerant, so a null passed from script becomes a null expression.
    /// </summary>
    public static implicit operator WhereExpression(WhereBuilderWrapper aType)
    {
      return aType == null ? null : aType.fWhere;
    }

    /// <summary>
    /// The operator name is matched case-insensitively against BinaryOperator, so "equal" and "AND"
    /// both work; an unknown name throws from Enum.Parse.
    /// </summary>
    public static WhereBuilderWrapper createBinary(WhereBuilderWrapper aLeft, WhereBuilderWrapper aRight, string aOperator)
    {
      return new BinaryExpression(aLeft, aRight, (BinaryOperator)Enum.Parse(typeof(BinaryOperator),aOperator, true));
    }

    public static WhereBuilderWrapper createUnary(WhereBuilderWrapper aValue, string aOperator)
    {
      return new UnaryExpression(aValue, (UnaryOperator)Enum.Parse(typeof(UnaryOperator), aOperator, true));
    }

    /// <summary>
    /// Each wrapper is unwrapped through the implicit conversion. A null array gives an empty list.
    /// </summary>
    public static WhereBuilderWrapper createList(params  WhereBuilderWrapper[] aValues)
    {
      WhereExpression[] i = new WhereExpression[aValues == null ? 0 : aValues.Length];
      for (int n = 0; n <= i.Length - 1; n++)
        i[n] = aValues[n];
      return new ListExpression(i);
    }

    /// <summary>
    /// The type name is matched case-insensitively against DataType.
    /// </summary>
    public static WhereBuilderWrapper createParameter(string aName, string aType, int aSize)
    {
      return new ParameterExpression(aName, (DataType)Enum.Parse(typeof(DataType), aType, true), aSize);
    }

    public static WhereBuilderWrapper createConstant(object aValue)
    {
      return new ConstantExpression(aValue);
    }

    public static WhereBuilderWrapper createConstant(object aValue, string aType)
    {
      return new ConstantExpression(aValue, (DataType)Enum.Parse(typeof(DataType), aType, true));
    }

    public static WhereBuilderWrapper createNull()
    {
      return new NullExpression();
    }
 
    public static WhereBuilderWrapper createField(string aTable, string aField)
    {
      return new FieldExpression(aTable, aField);
    }

    public static WhereBuilderWrapper createField(string aField)
    {
      return new FieldExpression(aField);
    }

    /// <summary>
    /// Arguments are unwrapped the same way as in createList, and a null array gives a macro with
    /// no arguments.
    /// </summary>
    public static WhereBuilderWrapper createMacro(string aName, params WhereBuilderWrapper[] args)
    {
      WhereExpression[] i = new WhereExpression[args == null ? 0 : args.Length];
      for (int n = 0; n <= i.Length - 1; n++)
        i[n] = args[n];
      return new MacroExpression(aName, i);
    }

    public static WhereBuilderWrapper createBetween(WhereBuilderWrapper aExpression, WhereBuilderWrapper aLower, WhereBuilderWrapper aUpper)
    {
      return new BetweenExpression(aExpression, aLower, aUpper);
    }

    /// <summary>
    /// Returns the expression's XML form.
    /// </summary>
    public string asString
    {
      get
      {
        return fWhere.ToXmlString();
      }
    }

    public string kind
    {
      get
      {
        return fWhere.Kind.ToString();
      }
    }
  }
 
  /// <summary>
  /// The child getters wrap the node again on every read, so they return new wrapper objects over
  /// the same child nodes. The setters edit the tree in place.
  /// </summary>
  public class WhereBinaryWrapper : WhereBuilderWrapper
  {
    internal WhereBinaryWrapper(WhereExpression aWhere)
      : base(aWhere)
    {
    }

    /// <summary>
    /// Assigning a wrapper stores the expression behind it, through the implicit conversion.
    /// </summary>
    public WhereBuilderWrapper left
    {
      get
      {
        return (fWhere as BinaryExpression).Left;
      }
      set
      { 
        (fWhere as BinaryExpression).Left = value;
      }
    }

    public WhereBuilderWrapper right
    {
      get
      {
        return (fWhere as BinaryExpression).Right;
      }
      set
      {
        (fWhere as BinaryExpression).Right = value;
      }
    }
    
    public string @operator
    {
      get
      {
       return (fWhere as BinaryExpression).Operator.ToString();
      }
      set
      {
       (fWhere as BinaryExpression).Operator = (BinaryOperator)Enum.Parse(typeof(BinaryOperator), value, true);
      }
    }
  }

  public class WhereUnaryWrapper : WhereBuilderWrapper
  {
    internal WhereUnaryWrapper(WhereExpression aWhere)
      : base(aWhere)
    {
    }

    public WhereBuilderWrapper value
    {
      get
      {
        return (fWhere as UnaryExpression).Expression;
      }
      set
      { 
        (fWhere as UnaryExpression).Expression = value;
      }
    }

    public string @operator
    {
      get
      {
       return (fWhere as UnaryExpression).Operator.ToString();
      }
      set
      {
       (fWhere as UnaryExpression).Operator = (UnaryOperator)Enum.Parse(typeof(UnaryOperator), value, true);
      }
    }
  }

  /// <summary>
  /// add and insert unwrap their arguments implicitly, and every edit changes the wrapped list in
  /// place.
  /// </summary>
  public class WhereListWrapper : WhereBuilderWrapper
  {
    public void add(WhereBuilderWrapper val)
    {
      (fWhere as ListExpression).Add(val);
    }
    
    public void removeAt(int no)
    {
      (fWhere as ListExpression).RemoveAt(no);
    }
    
    public void insert(int no, WhereBuilderWrapper val)
    {
      (fWhere as ListExpression).Insert(no, val);
    }
    
    internal WhereListWrapper(WhereExpression aWhere)
      : base(aWhere)
    {
    }

    public int count
    {
      get
      {
        return (fWhere as ListExpression).Count;
      }
    }

    /// <summary>
    /// Each read creates a new wrapper for the item, chosen by the item's kind.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("items")]
    public WhereBuilderWrapper this[int no]
    {
      get
      {
        return (fWhere as ListExpression)[no];
      }
      set
      {
        (fWhere as ListExpression)[no] = value;
      }
    }
  }  
}
