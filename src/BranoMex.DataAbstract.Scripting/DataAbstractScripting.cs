/*
 * Wraps schema relationships, update rules, the session, connection info, data readers, a local
 * data adapter, select results and delta rows so EcmaScript code can use them through lowercase
 * members. Each wrapper keeps a reference to the underlying object and forwards reads and writes
 * to it. LDAWrapper collects insert, update and remove calls into per-table Delta objects, which
 * stay pending until applyChanges passes them to the adapter and clears them, or discardChanges
 * drops them. Queries fill a fresh DataTable that SelectResult exposes both by position and
 * through a forward cursor, with database nulls turned into null or Undefined depending on the
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Server;
using BranoMex.Script.EcmaScript;

namespace BranoMex.DataAbstract.Scripting
{
  /// <summary>
  /// Forwards every script property straight to the wrapped relationship; nothing is cached, so
  /// reads always reflect the relationship's current values.
  /// </summary>
  public class SchemaRelationshipWrapper : ISchemaWrapper
  {
    private SchemaRelationship fRelationship;

    public SchemaRelationshipWrapper(SchemaRelationship aRelation)
    {
      fRelationship = aRelation;
    }

    /// <summary>
    /// Implemented explicitly, so the underlying object is reachable only through ISchemaWrapper
    /// and is not among the class's own public members.
    /// </summary>
    object ISchemaWrapper.Native
    {
      get
      {
        return fRelationship;
      }
    }

    public string detailDataTableName
    {
      get
      {
        return fRelationship.DetailDataTableName;
      }
      set
      {
        fRelationship.DetailDataTableName = value;
      }
    }

    public string detailFields
    {
      get
      {
        return fRelationship.DetailFields;
      }
      set
      {
        fRelationship.DetailFields = value;
      }
    }

    public string masterDataTableName
    {
      get
      {
        return fRelationship.MasterDataTableName;
      }
      set
      {
        fRelationship.MasterDataTableName = value;
      }
    }

    public string masterFields
    {
      get
      {
        return fRelationship.MasterFields;
      }
      set
      {
        fRelationship.MasterFields = value;
      }
    }
    
    public string relationshipType
    {
      get
      {
        return fRelationship.RelationshipType.ToString();
      }
      set
      {
        // Enum.Parse with ignoreCase true accepts a member name in any letter case, and also a
        // numeric string; a name matching no member throws ArgumentException and null throws
        // ArgumentNullException, leaving the relationship unchanged.
        fRelationship.RelationshipType = (RelationshipType)Enum.Parse(typeof(RelationshipType), value, true);
      }
    }

    public string description
    {
      get
      {
        return fRelationship.Description;
      }
      set
      {
        fRelationship.Description = value;
      }
    }

    public string name
    {
      get
      {
        return fRelationship.Name;
      }
      set
      {
        fRelationship.Name = value;
      }
    }
  }
  public class SchemaUpdateRuleWrapper : ISchemaWrapper
  {
    private SchemaUpdateRule fUpdateRule;

    public SchemaUpdateRuleWrapper(SchemaUpdateRule aUpdateRule)
    {
      fUpdateRule = aUpdateRule;
    }

    object ISchemaWrapper.Native
    {
      get
      {
        return fUpdateRule;
      }
    }

    public string description
    {
      get
      {
        return fUpdateRule.Description;
      }
      set
      {
        fUpdateRule.Description = value;
      }
    }

    public string name
    {
      get
      {
        return fUpdateRule.Name;
      }
      set
      {
        fUpdateRule.Name = value;
      }
    }

    public string dataTableName
    {
      get
      {
        return fUpdateRule.DataTableName;
      }
      set
      {
        fUpdateRule.DataTableName = value;
      }
    }

    public bool doDelete
    {
      get
      {
        return fUpdateRule.DoDelete;
      }
      set
      {
        fUpdateRule.DoDelete = value;
      }
    }

    public bool doInsert
    {
      get
      {
        return fUpdateRule.DoInsert;
      }
      set
      {
        fUpdateRule.DoInsert = value;
      }
    }
    
    public bool doUpdate
    {
      get
      {
        return fUpdateRule.DoUpdate;
      }
      set
      {
        fUpdateRule.DoUpdate = value;
      }
    }

    public string failureBehavior
    {
      get
      {
        return fUpdateRule.FailureBehavior.ToString();
      }
      set
      {
        // Same parsing rules as relationshipType: case-insensitive member name or number, with an
        // unknown name or null throwing before the rule is touched.
        fUpdateRule.FailureBehavior = (FailureBehaviorType)Enum.Parse(typeof(FailureBehaviorType), value, true);
      }
    }
  }
  /// <summary>
  /// The session may be null; available reports that, and every other member calls CheckAvailable
  /// first so a missing session surfaces as a ScriptException instead of a NullReferenceException.
  /// </summary>
  public class SessionWrapper
  {
    private IScriptSession fSession;

    public string roles
    {
      get
      {
        CheckAvailable();
        // Roles travel as one comma-joined string; the setter splits on commas without trimming,
        // so "admin, user" stores "admin" and " user", and a null value throws from Split.
        return String.Join(",", fSession.Roles);
      }
      set
      {
        CheckAvailable();
        fSession.Roles = value.Split(',');
      }
    }

    public string id
    {
      get
      {
        CheckAvailable();
        return fSession.ID;
      }
    }

    public bool isNew
    {
      get
      {
        CheckAvailable();
        return fSession.New;
      }
    }

    private void CheckAvailable()
    {
      if (fSession == null)
        throw new ScriptException("No session available (possible reasons: no sessionmanager for this service or trying to access the session from the client)");
    }
    
    public bool expired
    {
      get
      {
        CheckAvailable();
        return fSession.Expired;
      }
    }

    /// <summary>
    /// IndexerName gives the indexer's underlying property the name "item".
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("item")]
    public object this[string aKey]
    {
      get
      {
        CheckAvailable();
        return fSession[aKey];
      }
      set
      {
        CheckAvailable();
        fSession[aKey] = value;
      }
    }

    public SessionWrapper(IScriptSession aSession)
    {
      fSession = aSession;
    }

    public void addRole(string aName)
    {
      CheckAvailable();
      fSession.AddRole(aName);
    }

    public void removeRole(string aName)
    {
      CheckAvailable();
      fSession.RemoveRole(aName);
    }

    public bool hasRole(string aName)
    {
      CheckAvailable();
      return fSession.HasRole(aName);
    }
    
    public int timeout
    {
      get
      {
        CheckAvailable();
        return fSession.Timeout;
      }
    }

    /// <summary>
    /// Deliberately skips CheckAvailable so a script can test for a session before touching any
    /// other member.
    /// </summary>
    public bool available
    {
      get
      {
        return fSession != null;
      }
    }
  }
  /// <summary>
  /// Stores only the owner and a position; name and type are fetched from the owner on each read,
  /// so they describe whatever connection sits at that position at the time.
  /// </summary>
  public class ConnectionInfo
  {
    internal int fIndex;
    internal IServerScriptContext fOwner;

    public ConnectionInfo(IServerScriptContext aOwner, int aIndex)
    {
      fOwner = aOwner;
      fIndex = aIndex;
    }

    public string name
    {
      get
      {
        return fOwner.GetConnectionName(fIndex);
      }
    }

    public string type
    {
      get
      {
        return fOwner.GetConnectionType(fIndex);
      }
    }
  }
  public class ConnectionsInfo
  {
    private IServerScriptContext fOwner;

    /// <summary>
    /// The getter builds a new ConnectionInfo for the owner's current position; the setter copies
    /// only the position out of the given info, so a null value throws.
    /// </summary>
    public ConnectionInfo current
    {
      get
      {
        return this[fOwner.CurrentConnection];
      }
      set
      {
        currentIndex = value.fIndex;
      }
    }

    public int currentIndex
    {
      get
      {
        return fOwner.CurrentConnection;
      }
      set
      {
        fOwner.CurrentConnection = value;
      }
    }

    [System.Runtime.CompilerServices.IndexerName("items")]
    public ConnectionInfo this[int i]
    {
      // A new ConnectionInfo is created on every access and the position is not range-checked
      // here.
      get
      {
        return new ConnectionInfo(fOwner, i);
      }
    }

    public ConnectionsInfo(IServerScriptContext aOwner)
    {
      fOwner = aOwner;
    }

    /// <summary>
    /// Case-insensitive linear scan that returns the first match, or null when no name matches or
    /// there are no connections.
    /// </summary>
    public ConnectionInfo find(string name)
    {
      for (int i = 0, m = fOwner.ConnectionCount - 1; i <= m; i++)
        if (String.Equals(fOwner.GetConnectionName(i), name, StringComparison.InvariantCultureIgnoreCase))
          return this[i];
      return null;
    }

    public int count
    {
      get
      {
        return fOwner.ConnectionCount;
      }
    }
  }
  public class DataReaderWrapper
  {
    private IDataReader fReader;

    public object this[int aIndex]
    {
      get
      {
        // Database nulls come back as plain null rather than DBNull.
        object res = fReader[aIndex];
        if (res == DBNull.Value)
          return null;
        else
          return res;
      }
    }

    public object this[string aName]
    {
      get
      {
        // The name is resolved through the reader's GetOrdinal, so lookup failures come from the
        // reader.
        return this[getIndex(aName)];
      }
    }

    public DataReaderWrapper(IDataReader aReader)
    {
      fReader = aReader;
    }

    /// <summary>
    /// Advances the reader and reports whether a row is available; it must be called before the
    /// first row can be read.
    /// </summary>
    public bool read()
    {
      return fReader.Read();
    }

    public string getName(int i)
    {
      return fReader.GetName(i);
    }

    public int getIndex(string aName)
    {
      return fReader.GetOrdinal(aName);
    }

    public string getType(int i)
    {
      return fReader.GetDataTypeName(i);
    }

    public string getType(string aName)
    {
      return fReader.GetDataTypeName(getIndex(aName));
    }
    
    public int fieldCount
    {
      get
      {
        return fReader.FieldCount;
      }
    }
  }
  /// <summary>
  /// Script front end for a LocalDataAdapter that buffers changes in memory and sends them in one
  /// batch.
  /// </summary>
  public class LDAWrapper
  {
    internal LocalDataAdapter fLDA;
    /// <summary>
    /// Pending deltas; insert, update and remove reuse a Delta whose name matches the table
    /// case-insensitively before creating a new one.
    /// </summary>
    internal List<Delta> fDeltas = new List<Delta>();
    /// <summary>
    /// List view over fDeltas that turns each Delta into a DeltaWrapper and names entries through
    /// GetDeltaName.
    /// </summary>
    internal SchemaNamedListWrapper fDeltaList;

    /// <summary>
    /// Turns a script array of {key, value} objects into parameters; a null array gives null, and
    /// items that are not objects leave a null slot, so [{key:"id", value:5}, 3] yields two slots:
    /// "id"=5 and null.
    /// </summary>
    internal DataParameter[] FillParameters(EcmaScriptArrayObject args)
    {
      if (args == null)
        return null;
      DataParameter[] res = new DataParameter[args.Items.Count];
      for (int i = 0, m = args.Items.Count - 1; i <= m; i++)
      {
        var item = new DataParameter();
        var val = args.Items[i] as EcmaScriptObject;
        if (val != null)
        {
          item.Name = val.Get("key") == null ? null : val.Get("key").ToString();
          item.Value = val.Get("value");
          res[i] = item;
        }
      }
      return res;
    }

    private static string GetDeltaName(object a)
    {
      return (a as Delta).Name;
    }
    
    public LDAWrapper(LocalDataAdapter aOwner)
    {
      fLDA = aOwner;
      fDeltaList = new SchemaNamedListWrapper(fDeltas,
        delegate(object a) { return new DeltaWrapper(fLDA, a as Delta); },
        GetDeltaName);
    }

    /// <summary>
    /// Copies only properties named after the delta schema's fields, skipping Undefined ones; with
    /// fields ID and Name, {ID: 7, Extra: 1} writes only ID=7, and Name stays unset.
    /// </summary>
    internal void GetList(Delta aDelta, EcmaScriptObject pkeydata, DeltaChange.ValuesIndexer output)
    {
      for (int i = 0, m = aDelta.Schema.Fields.Count - 1; i <= m; i++)
      {
        object val = pkeydata.Get(aDelta.Schema.Fields[i].Name);
        if (val != Undefined.Instance)
          output.set_Values(aDelta.Schema.Fields[i].Name, val);
      }
    }

    /// <summary>
    /// Unknown tables throw "No such table"; the new change is typed Insert and gets only new
    /// values.
    /// </summary>
    public void insert(string tableName, EcmaScriptObject data)
    {
      var delta = fDeltas.Find(delegate(Delta a) { return String.Equals(a.Name, tableName, StringComparison.InvariantCultureIgnoreCase); });
      if (delta == null)
      {
        SchemaDataTable table = fLDA.Schema.FindDataset(tableName);
        if (table == null)
          throw new Exception("No such table: " + tableName);
        delta = new Delta(table);
        delta.Name = table.Name;
        fDeltas.Add(delta);
      }
      var change = delta.Add(delta.CurrentChangeID);
      change.Type = ChangeType.Insert;
      GetList(delta, data, change.NewValues);
    }

    /// <summary>
    /// The key object fills OldValues and the data object fills NewValues, both filtered by GetList
    /// to schema fields.
    /// </summary>
    public void update(string tableName, EcmaScriptObject pkeydata, EcmaScriptObject data)
    {
      var delta = fDeltas.Find(delegate(Delta a) { return String.Equals(a.Name, tableName, StringComparison.InvariantCultureIgnoreCase); });
      if (delta == null)
      {
        SchemaDataTable table = fLDA.Schema.FindDataset(tableName);
        if (table == null)
          throw new Exception("No such table: " + tableName);
        delta = new Delta(table);
        delta.Name = table.Name;
        fDeltas.Add(delta);
      }
      var change = delta.Add(delta.CurrentChangeID);
      change.Type = ChangeType.Update;
      GetList(delta, pkeydata, change.OldValues);
      GetList(delta, data, change.NewValues);
    }

    /// <summary>
    /// A delete carries only the key values in OldValues.
    /// </summary>
    public void remove(string tableName, EcmaScriptObject pkeydata)
    {
      var delta = fDeltas.Find(delegate (Delta a) { return String.Equals(a.Name, tableName, StringComparison.InvariantCultureIgnoreCase); });
      if (delta == null)
      {
        SchemaDataTable table = fLDA.Schema.FindDataset(tableName);
        if (table == null)
          throw new Exception("No such table: " + tableName);
        delta = new Delta(table);
        delta.Name = table.Name;
        fDeltas.Add(delta);
      }
      var change = delta.Add(delta.CurrentChangeID);
      change.Type = ChangeType.Delete;
      GetList(delta, pkeydata, change.OldValues);
    }

    public void discardChanges()
    {
      fDeltas.Clear();  
    }

    /// <summary>
    /// All pending deltas go to the adapter in one Update call; the list is cleared only
    /// afterwards, so if Update throws, the deltas stay pending for another attempt or
    /// discardChanges.
    /// </summary>
    public void applyChanges()
    {
      fLDA.Update(fDeltas.ToArray());
      fDeltas.Clear();
    }

    public SchemaListWrapper deltas
    {
      get
      {
        return fDeltaList;
      }
    }

    /// <summary>
    /// Sends raw SQL with its parameters in a V6 request and wraps the filled table.
    /// </summary>
    public SelectResult selectSQL(string sql, EcmaScriptArrayObject parameters)
    {
      TableRequestInfoV6 info = new TableRequestInfoV6();
      info.Sql = sql;
      info.Parameters = FillParameters(parameters);
      DataTable dataTable = new DataTable();
      fLDA.Fill(dataTable, info, true);
      return new SelectResult(dataTable);
    }

    /// <summary>
    /// A null or empty field array sends no field list; non-null items are converted with ToString.
    /// </summary>
    public SelectResult selectWhere(string table, EcmaScriptArrayObject fields, WhereBuilderWrapper aWhere, EcmaScriptArrayObject parameters)
    {
      TableRequestInfoV5 info = new TableRequestInfoV5();
      if (fields == null || fields.Items.Count == 0)
        info.DynamicSelectFieldNames = null;
      else
      {
        info.DynamicSelectFieldNames = new string[fields.Items.Count];
        for (int i = 0, m = fields.Items.Count - 1; i <= m; i++)
          info.DynamicSelectFieldNames[i] = fields.Items[i] == null ? null : fields.Items[i].ToString();
      }
      // No wrapper, or a wrapper without an expression, sends no where clause; otherwise the
      // expression goes out as XML.
      if (aWhere == null)
        info.WhereClause = null;
      else
        info.WhereClause = aWhere.fWhere != null ? aWhere.fWhere.ToXmlNode() : null;
      info.Parameters = FillParameters(parameters);
      // The table name reaches Fill only as the DataTable's name, since the request itself carries
      // no table name.
      DataTable dataTable = new DataTable(table);
      fLDA.Fill(dataTable, info, true);
      return new SelectResult(dataTable);
    }
  }
  /// <summary>
  /// List wrapper that adds lookup by name, using fGetName to read names and fWrap to convert
  /// items.
  /// </summary>
  public class SchemaNamedListWrapper : SchemaListWrapper
  {
    private Func<object, string> fGetName;
    private Func<object, object> fWrap;

    [System.Runtime.CompilerServices.IndexerName("item")]
    public object this[string s]
    {
      // A numeric string is treated as a position first, so "2" returns this[2] even if an item is
      // named "2"; otherwise the first case-insensitive name match wins, and no match throws.
      get
      {
        int i;
        if (int.TryParse(s, out i))
          return this[i];
        for (int i2 = 0, m = count - 1; i2 <= m; i2++)
          if (String.Equals(s, fGetName(fList[i2]), StringComparison.InvariantCultureIgnoreCase))
            return this[i2];
        throw new Exception("No such item: " + s);
      }
    }

    /// <summary>
    /// Shares the "item" name with the string indexer so both overloads appear under one name; it
    /// defers to the base.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("item")]
    public new object this[int i]
    {
      get
      {
        return base[i];
      }
    }

    public SchemaNamedListWrapper(System.Collections.IList aList, Func<object, object> aWrap, Func<object, string> aGetName)
      : base(aList)
    {
      fGetName = aGetName;
      fWrap = aWrap;
    }

    /// <summary>
    /// Unlike the string indexer, a failed search returns Undefined.Instance instead of throwing.
    /// </summary>
    public object find(string aName)
    {
      for (int i = 0, m = count - 1; i <= m; i++)
        if (String.Equals(aName, fGetName(fList[i]), StringComparison.InvariantCultureIgnoreCase))
          return this[i];
      return Undefined.Instance;
    }

    /// <summary>
    /// Uses the supplied converter when one was given, otherwise the base wrapping.
    /// </summary>
    public override object Wrap(object o)
    {
      if (fWrap != null)
        return fWrap(o);
      else
        return base.Wrap(o);
    }
  }
  /// <summary>
  /// Cursor over a filled table; fIndex is the last row returned, -1 before the first.
  /// </summary>
  public class SelectResult
  {
    private DataTable fData;
    private int fIndex;

    [System.Runtime.CompilerServices.IndexerName("item")]
    public SelectResultRow this[int i]
    {
      get
      {
        // Direct access builds a new row wrapper and neither reads nor moves the cursor.
        return new SelectResultRow(fData.Rows[i]);
      }
    }

    public SelectResult(DataTable aData)
    {
      fData = aData;
      fIndex = -1;
    }

    public void reset()
    {
      fIndex = -1;
    }

    /// <summary>
    /// With two rows: the first call moves -1→0 and returns row 0, the next returns row 1, and a
    /// third sees 1+1&gt;=2 and returns null with the cursor left at 1; reset starts over.
    /// </summary>
    public SelectResultRow nextRow()
    {
      if (fIndex + 1 >= count)
        return null;
      else
      {
        fIndex++;
        return this[fIndex];
      }
    }

    public SelectFieldInfo getField(int i)
    {
      return new SelectFieldInfo(fData.Columns[i]);
    }
    
    /// <summary>
    /// Numeric strings are column positions; other strings are column names.
    /// </summary>
    public SelectFieldInfo getField(string s)
    {
      int i;
      if (int.TryParse(s, out i))
        return getField(i);
      else
        return new SelectFieldInfo(fData.Columns[s]);
    }

    public int count
    {
      get
      {
        return fData.Rows.Count;
      }
    }

    public int fieldCount
    {
      get
      {
        return fData.Columns.Count;
      }
    }
  }
  public class SelectFieldInfo
  {
    private DataColumn fData;

    public SelectFieldInfo(DataColumn aData)
    {
      fData = aData;
    }

    public string name
    {
      get
      {
        return fData.ColumnName;
      }
    }

    public int index
    {
      get
      {
        return fData.Ordinal;
      }
    }

    /// <summary>
    /// Maps the column's CLR type and auto-increment flag through FieldUtils and returns the
    /// result's name.
    /// </summary>
    public string type
    {
      get
      {
        return FieldUtils.TypeToDataType(fData.DataType, fData.AutoIncrement).ToString();
      }
    }
  }
  /// <summary>
  /// Presents a DataRow as a script object whose properties are its columns.
  /// </summary>
  public class SelectResultRow : EcmaScriptObject
  {
    internal DataRow fRow;

    public SelectResultRow(DataRow aRow)
      : base(null)
    {
      fRow = aRow;
    }

    /// <summary>
    /// Columns are checked first, so a column called "count" hides the column-count property;
    /// DBNull becomes Undefined here, unlike DataReaderWrapper, which returns null.
    /// </summary>
    public override object Get(string aName)
    {
      if (fRow.Table.Columns.Contains(aName))
      {
        object res = fRow[aName];
        if (res == DBNull.Value)
          res = Undefined.Instance;
        return res;
      }
      if (aName == "count")
        return fRow.Table.Columns.Count;
      else
        return base.Get(aName);
    }

    public override object GetIndex(int aIndex)
    {
      object res = fRow[aIndex];
      if (res == DBNull.Value)
        res = Undefined.Instance;
      return res;
    }
  }
  /// <summary>
  /// Merges a DataRow with a DeltaChange: fields in the delta's value array are read and written
  /// through the change's new values, and other names go to the row.
  /// </summary>
  public class FinalRowWrapper : EcmaScriptObject
  {
    private DataRow fRow;
    private DeltaChange fChange;

    public FinalRowWrapper(DataRow aRow, DeltaChange aChange)
      : base(null)
    {
      fRow = aRow;
      fChange = aChange;
    }

    /// <summary>
    /// Numeric names are positions in the change's new values, not in the row.
    /// </summary>
    public override object Get(string aName)
    {
      int i;
      if (int.TryParse(aName, out i))
        return GetIndex(i);

      i = fChange.Delta.GetFieldIndexInValueArray(aName);
      if (i >= 0)
        return fChange.NewValues.get_Values(aName);
      else
        return fRow[aName];
    }

    public override object GetIndex(int aIndex)
    {
      return fChange.NewValues.get_Values(aIndex);
    }

    /// <summary>
    /// Delta fields are stored in NewValues and the stored value is read back as the result; row
    /// columns store null as DBNull and return the given value; any other name throws.
    /// </summary>
    public override object Put(string aName, object aValue)
    {
      int i;
      if (int.TryParse(aName, out i))
        return PutIndex(i, aValue);

      i = fChange.Delta.GetFieldIndexInValueArray(aName);
      if (i >= 0)
        fChange.NewValues.set_Values(aName, aValue);
      else
      {
        if (fRow.Table.Columns.Contains(aName))
        {
          fRow[aName] = aValue ?? DBNull.Value;
          return aValue;
        }
        else
          throw new Exception("Table does not contain column \"" + aName + "\"");
      }
      return fChange.NewValues.get_Values(aName);
    }

    /// <summary>
    /// Undefined is stored as null.
    /// </summary>
    public override object PutIndex(int aIndex, object aValue)
    {
      if (aValue == Undefined.Instance)
        aValue = null;
      fChange.NewValues.set_Values(aIndex, aValue);
      return aValue;
    }
  }
  /// <summary>
  /// Gives script access to the server's schemas by position or name, building a new
  /// RelativitySchemaWrapper on each access.
  /// </summary>
  public class RelativityWrapper
  {
    private IRelativityServerScriptContext fInstance;

    [System.Runtime.CompilerServices.IndexerName("item")]
    public SchemaWrapper this[int i]
    {
      get
      {
        return new RelativitySchemaWrapper(fInstance.get_Schema(i), fInstance.get_SchemaName(i));
      }
    }

    [System.Runtime.CompilerServices.IndexerName("item")]
    public SchemaWrapper this[string s]
    {
      // Numeric strings are treated as positions before being used as schema names.
      get
      {
        int i;
        if (int.TryParse(s, out i))
          return this[i];
        return new RelativitySchemaWrapper(fInstance.get_Schema(s), s);
      }
    }

    public RelativityWrapper(IRelativityServerScriptContext aInstance)
    {
      fInstance = aInstance;
    }

    public int count
    {
      get
      {
        return fInstance.SchemaCount;
      }
    }

    /// <summary>
    /// Prefixed with @ because default is a C# keyword; the property is named default.
    /// </summary>
    public string @default
    {
      get
      {
        return fInstance.DefaultSchema;
      }
      set
      {
        fInstance.DefaultSchema = value;
      }
    }
  }
  /// <summary>
  /// Adds the schema's name, supplied by RelativityWrapper, to the base schema wrapper.
  /// </summary>
  public class RelativitySchemaWrapper : SchemaWrapper
  {
    private string fName;

    public RelativitySchemaWrapper(BranoMex.DataAbstract.Schema.Schema aSchema, string aName)
      : base(aSchema)
    {
      fName = aName;
    }

    public string name
    {
      get
      {
        return fName;
      }
    }
  }
  /// <summary>
  /// Signature for a callable that takes any number of arguments and returns an object.
  /// </summary>
  public delegate object ParamsDelegate(params object[] args);
}
