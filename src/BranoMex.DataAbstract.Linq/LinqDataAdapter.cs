using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using BranoMex.DataAbstract;
using BranoMex.DataAbstract.Linq;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq {
  /// <summary>
  /// Provides Read/Write access to remote tables.
  /// </summary>
  [ToolboxBitmap(typeof(RemoteDataAdapter), "Glyphs.RemoteDataAdapter.bmp")]
  [LicenseProvider(typeof(ROLicenseProvider))]
  public abstract class LinqDataAdapter : BaseDataAdapter,IScriptContext {
    bool fUseDynamicWhere = false;

    /// <summary>
    /// Keyed by typeof(T).ToString(), which gives one RemoteTable per CLR type.
    /// </summary>
    Dictionary<string,IRemoteTable> fTables = new Dictionary<string, IRemoteTable>();
    /// <summary>
    /// Keyed by Expression reference, because Expression does not override Equals. A result can
    /// only be fetched with the same IQueryable's Expression instance. All access locks the
    /// dictionary itself, because BeginExecute's fill callback writes into it.
    /// </summary>
    Dictionary<Expression,Object> fAsyncResults = new Dictionary<Expression, Object>();
    /// <summary>
    /// Weak references keep a registered callback from being held alive by the adapter. Collected
    /// entries are dropped in RegisterApplyChangesCallback and TriggerApplyChanges.
    /// </summary>
    LinkedList<WeakReference> fApplyChangesCallbacks = new LinkedList<WeakReference>();
    bool fUseBindableClass = true;
    
    /// <summary>
    /// Initializes a new instance of the LinqDataAdapter class.
    /// </summary>
    protected LinqDataAdapter() : base() {
    }

    /// <summary>
    /// Initializes a new instance of the LinqDataAdapter class.
    /// </summary>
    /// <param name="aContainer"></param>
    protected LinqDataAdapter(IContainer aContainer) : base(aContainer) {
    }

    /// <summary>
    /// Gets or sets whether dynamic where clauses are used.
    /// </summary>
    [Category("Options")]
    public bool UseDynamicWhere {
      get { return fUseDynamicWhere; }
      set { fUseDynamicWhere = value; }
    }

    /// <summary>
    /// Gets or sets whether query results are returned as bindable lists that track changes.
    /// </summary>
    [DefaultValue(true)]
    [Category("Options")]
    public bool UseBindableClass {
      get { return fUseBindableClass; }
      set { fUseBindableClass = value; }
    }

    internal abstract void FetchData(TableRequestInfo[] Request, string[] Name, Action<int,int[],System.Data.IDataReader> aFillMethod);
    internal abstract System.IAsyncResult BeginFetchData(TableRequestInfo[] Request, string[] Name, Action<int,int[],System.Data.IDataReader> aFillMethod, System.AsyncCallback cb, object state);
    internal abstract void EndFetchData(IAsyncResult ar);
    private void PrepareQueries(IQueryable[] Query, out RequestData[] aInfo, out Expression[] aExpression) {
      if (Query == null) throw new ArgumentNullException("Query");
      aInfo = new RequestData[Query.Length];
      aExpression = new Expression[Query.Length];
      for (int i = 0; i < Query.Length; i++) {
        aExpression[i] = Query[i].Expression;
        aInfo[i] = (Query[i].Provider as IRemoteTable).Translate(Query[i].Expression);
        if (String.IsNullOrEmpty(aInfo[i].TableName)) aInfo[i].TableName = "@DASQL_" + i;
      }
    }    
    
    private void TriggerApplyChanges() {
      // Call both the Event and the callback-registration
      var n = fApplyChangesCallbacks.First;
      while (n != null) {
        // The next node is saved before a dead node is removed, so the walk can go on past it.
        var nn = n.Next;
        IDAApplyChangesCallback cb = n.Value.Target as IDAApplyChangesCallback;
        if (cb != null)
          cb.OnApplyChanges(this);
        else
          n.List.Remove(n);
        n = nn;
      }
      // Registered callbacks run before the event handlers.
      if (OnApplyChanges != null)
        OnApplyChanges(this, new EventArgs());
    }

    /// <summary>
    /// Sequence results are read through EnumerableQueryResult. Any other result reads every row
    /// into an array, where reader column j is stored at slot anOffsets[j]. For example, with
    /// offsets {2, 0, 1}, reader column 0 lands in slot 2. Null offsets still give one empty array
    /// per row.
    /// </summary>
    internal object FillMethod(int[] anOffsets, System.Data.IDataReader aReader, RequestData aInfo, Expression aExpression) {
      LambdaExpression lLambda = aExpression as LambdaExpression;
      QueryResult lQR;
      if (Utilities.FindEnumerable(aExpression.Type) != null)
        lQR = new EnumerableQueryResult(aReader, anOffsets);
      else {
        List<object[]> lRows = new List<object[]>();
        while (aReader.Read()) {
          object[] lItem = new object[anOffsets == null ? 0 : anOffsets.Length];
          if (anOffsets != null)
            for (int j = 0; j < anOffsets.Length; j++) {
              lItem[anOffsets[j]] = aReader.GetValue(j);
            }
          lRows.Add(lItem);
        }

        lQR = new CloningQueryResult(lRows);
      }
      object lResult;
      // When the query expression is itself a lambda, the result is an invocation expression over
      // the reader, not a value. Otherwise the reader is compiled and run on every call.
      if (lLambda != null)
        lResult = Expression.Invoke(aInfo.Reader, Expression.Constant(lQR));
      else
        lResult = aInfo.Reader.Compile()(lQR);

      if (lQR is EnumerableQueryResult) {
        var lType = Utilities.GetElementType(aExpression.Type);
        var lUseBindable = UseBindableClass;
        // A projection to a type other than the table's element type always gets a plain List<T>.
        if (aInfo.RemoteTable.ElementType() != lType)
          lUseBindable = false;

        IList lTempList;
        // DABindingList needs a class with a parameterless constructor; any other element type
        // gets a plain List<T>.
        if (lUseBindable && lType.IsClass && lType.GetConstructor(new Type[] { }) != null)
          lTempList = (IList)Activator.CreateInstance(typeof(DABindingList<>).MakeGenericType(lType), aInfo.RemoteTable);
        else
          lTempList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(lType));
        // The rows added here are fetched rows, not edits, so IgnoreChange is held true only while
        // they are added.
        var ltb = lTempList as IDABindingList;
        if (ltb != null)
          ltb.IgnoreChange = true;

        var lEnumerable = lResult as System.Collections.IEnumerable;
        if (lEnumerable != null)
          foreach (object obj in lEnumerable)
            lTempList.Add(obj);

        if (ltb != null)
          ltb.IgnoreChange = false;

        lResult = lTempList;
      }
      else if (UseBindableClass && lResult != null && aExpression.Type.IsClass && aExpression.Type.GetConstructor(new Type[] { }) != null) {
        var at = aExpression.Type.GetCustomAttributes(typeof(TableNameAttribute), true);
        if ((at != null ? at.Length : 0) > 0) {
          var ltb = (IDABindingList)Activator.CreateInstance(typeof(DABindingList<>).MakeGenericType(aExpression.Type), aInfo.RemoteTable);
          ltb.IgnoreChange = true;
          ltb.Add(lResult);
          ltb.IgnoreChange = false;
        }
      }

      return lResult;
    }

    internal object CheckAsyncResult(Expression expr) {
      object lResult;
      // Each result is handed out only once: it is removed when fetched. The method returns null
      // when no result is stored.
      lock (fAsyncResults)
        if (fAsyncResults.TryGetValue(expr, out lResult))
          fAsyncResults.Remove(expr);
      return lResult;
    }

    internal void MergeDelta() {
      // Related key fields are rewritten before the tables merge their changes.
      SyncRelatedFields();
      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables)
          kv.Value.MergeChanges();
    }

    internal void RegisterApplyChangesCallback(IDAApplyChangesCallback cb) {
      // Purge callbacks that no longer exist
      var n = fApplyChangesCallbacks.First;
      while (n != null) {
        var nn = n.Next;
        if (!n.Value.IsAlive)
          n.List.Remove(n);
        n = nn;
      }
      if (cb != null)
        fApplyChangesCallbacks.AddLast(new WeakReference(cb));
      }
      
    internal IRemoteTable GetRemoteTableByShortName(string aName) {
      // Linear search by TableName; the first match wins. aName must not be null.
      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables)
          if (aName.Equals(kv.Value.TableName))
            return kv.Value;
      return null;
    }

    /// <summary>
    /// Each detail change's value (the old value first, else the new one) is looked up among the
    /// master table's changes by their old value. When found, the master's new value is written
    /// into the detail's new value. For example, a master change from key 5 to key 12 rewrites
    /// detail values of 5 to 12. Values with no master match are left as they are.
    /// </summary>
    internal void SyncRelatedFields() {
      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables) {
          var lTable = kv.Value;
          var lProps = lTable.GetPropertiesWithRelation();
          if (lProps != null)
            foreach (var lProp in lProps) {
              var at = lProp.GetCustomAttributes(typeof(RelationAttribute), false);
              if ((at != null ? at.Length : 0) == 0)
                continue;
              var lAttr = at[0] as RelationAttribute;
              var lNewTable = GetRemoteTableByShortName(lAttr.RelationTableName);
              if (lNewTable == null)
                continue;
              // Caches old-to-new master values per property, so repeated detail values do not
              // rescan the master delta.
              var lCache = new Dictionary<object, object>();
              if (lTable.Changes != null)
                foreach (DeltaChange lChange in lTable.Changes) {
                  var lValue = lChange.OldValues.Values[lProp.Name] ?? lChange.NewValues.Values[lProp.Name];
                  if (lValue == null)
                    continue;
                  if (lCache.ContainsKey(lValue))
                    lChange.NewValues.Values[lProp.Name] = lCache[lValue];
                  else {
                    object lNewValue;
                    if (FindNewMasterValue(lNewTable.Changes, lAttr.RelationFieldName, lValue, out lNewValue)) {
                      lChange.NewValues.Values[lProp.Name] = lNewValue;
                      lCache.Add(lValue, lNewValue);
                    }
                    else
                      continue;
                  }
                }
            }
        }      
    }

    
    /// <summary>
    /// Returns the position of the change with this ChangeID, or -1 when the delta is null or holds
    /// no such change.
    /// </summary>
    int IndexOfChange(Delta delta, int changeId) {
      if (delta != null) {
        int i = 0;
        foreach (DeltaChange dc in delta) {
          if (dc.ChangeID == changeId)
            return i;
          i++;
        }
      }
      return -1;
    }

    /// <summary>
    /// The first master change whose old value matches wins. The match uses oldValue.Equals, so the
    /// boxed types must agree: a boxed int 5 does not equal a boxed long 5.
    /// </summary>
    bool FindNewMasterValue(Delta masterDelta, string masterField, object oldValue, out object newValue) {
      newValue = null;
      if (masterDelta == null)
        return false;
      if (masterDelta != null)
        foreach (DeltaChange lChange in masterDelta) {
          if (oldValue.Equals(lChange.OldValues.Values[masterField])) {
            newValue = lChange.NewValues.Values[masterField];
            return true;
          }
        }
      return false;
    }

    internal class LINQRDAAsyncState : AsyncResultWrapper {
      /// <summary>
      /// Both arrays are indexed by query position, as built by PrepareQueries.
      /// </summary>
      public RequestData[] RequestInfo;
      public Expression[] Expression;

      public LINQRDAAsyncState(AsyncCallback cb) : base(cb) { }
    }    

    #region Implementation of IScriptContext

    bool IScriptContext.IsServer {
      get { return false; }
    }

    IScriptSession IScriptContext.Session {
      get { return null; }
    }

    BranoMex.DataAbstract.Schema.Schema IScriptContext.Schema {
      get { return fSchema; }
    }
    #endregion
    
    #region Utility methods
    protected internal void ThrowFailures(List<DeltaChange> aChanges, string aFailureMessage){
      // Throws only when some change failed and FailureBehavior is Raise or ShowDialogAndRaise;
      // any other behavior lets the failures pass.
      if ((aChanges.Count > 0) && ((FailureBehavior == FailureBehavior.Raise) || (FailureBehavior == FailureBehavior.ShowDialogAndRaise)))
        throw new DAUpdatesFailedException("One or more updates failed to apply on the server.\r\n\r\n" + aFailureMessage, aChanges.ToArray());
    }
    
    /// <summary>
    /// Returns true only when both a provider and a schema exist. On success, the provider's
    /// Context is set to this adapter every time.
    /// </summary>
    protected internal bool InitScriptProvider() {
      if ((ScriptProvider != null) && (fSchema == null) && AutoLoadScripts) {
        if (this.Schema == null) // just load schema;
          return false;
      }
      if (ScriptProvider == null || fSchema == null)
        return false;
      ScriptProvider.Context = this;
      return true;
    }
    #endregion


    /// <summary>
    /// Compares two byte arrays.
    /// </summary>
    /// <param name="a">First array</param>
    /// <param name="b">Second array</param>
    /// <returns>True if the arrays contain the same contents, false otherwise.</returns>
    public static bool CompareBytes(byte[] a, byte[] b) {
      // Two nulls compare equal; exactly one null compares unequal. Lengths are checked before
      // contents.
      if (a == null) {
        if (b == null)
          return true;
        else
          return false;
      }
          
      if (b == null) return false;
      
      if (a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) {
        if (a[i] != b[i]) return false;
      }
      return true;
    }

    /// <summary>
    /// Discards all pending changes of all tables.
    /// </summary>
    public void CancelChanges() {
      // Only Changes is cleared; OriginalChanges is left as it is.
      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables) {
          kv.Value.Changes.Clear();
        }
    }

    /// <summary>
    /// Sends all pending changes of all tables to the server.
    /// </summary>
    public void ApplyChanges() {
      // Collect all changes. We send these as open arrays to support Linked tables
      List<Delta> lDelta = new List<Delta>();
      // Callbacks and handlers run before the changes are collected, so they can still add or edit
      // changes that will be sent.
      TriggerApplyChanges();
      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables) {
          if (kv.Value.Changes.Count > 0)
            lDelta.Add(kv.Value.Changes);
        }

      // Clones are sent, so InternalUpdate works on copies of the tables' deltas.
      Delta[] lDeltaClones = new Delta[lDelta.Count];
      for (int i = 0; i < lDelta.Count; i++)
        lDeltaClones[i] = (lDelta[i].Clone() as Delta);
      
      InternalUpdate(lDeltaClones);

      // Put the Delta in back into the Tables;
      if (lDeltaClones != null)
        foreach (Delta ld in lDeltaClones) {
          // A returned delta is matched to its table by Delta.Name against TableName. Deltas with
          // no matching table are skipped.
          var lTable = GetRemoteTableByShortName(ld.Name);
          var lOriginal = lTable == null ? null : lTable.Changes;
          if (lOriginal == null)
            continue;
          if (ld != null)
            foreach (DeltaChange lChange in ld) {
              // The returned change replaces the original with the same ChangeID and is moved to
              // the end of the table's delta.
              int lIndex = IndexOfChange(lOriginal, lChange.ChangeID);
              if (lIndex > -1) {
                lOriginal.RemoveAt(lIndex);
                lOriginal.Add(lChange);
              }
            }
        }

      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables) {
          if (kv.Value.Changes != null)
            foreach (DeltaChange lChange in kv.Value.Changes) {
              // Every change still Pending after the update is marked Resolved.
              if (lChange.Status == ChangeStatus.Pending)
                lChange.Status = ChangeStatus.Resolved;
            }
        }

      MergeDelta();

      List<DeltaChange> lDeltaChanges = new List<DeltaChange>();
      StringBuilder lException = new StringBuilder();
      // CheckFailures fills lDeltaChanges and lException from the tables' deltas, which now hold
      // the changes copied back from the update.
      if (lDelta != null)
        foreach (Delta ld in lDelta) {
          CheckFailures(ld, lDeltaChanges, lException);
        }

      // All changes are cleared before throwing, so failed changes remain reachable only through
      // the exception.
      CancelChanges();

      ThrowFailures(lDeltaChanges, lException.ToString());
    }

    /// <summary>
    /// Starts an asynchronous call to <see cref="ApplyChanges">ApplyChanges</see>
    /// </summary>
    /// <param name="cb">AsyncCallback to call once response received.</param>
    /// <param name="state">Opaque state object</param>
    /// <returns>IAsyncResult to use to check call status.</returns>
    public IAsyncResult BeginApplyChanges(AsyncCallback cb, object state) {
      // Collect all changes. We send these as open arrays to support Linked tables
      List<Delta> lDelta = new List<Delta>();
      TriggerApplyChanges();
      // Unlike ApplyChanges, the tables' live deltas are passed here, not clones.
      if (fTables != null)
        foreach (KeyValuePair<string, IRemoteTable> kv in fTables) {
          if (kv.Value.Changes.Count > 0)
            lDelta.Add(kv.Value.Changes);
              }
      return BeginInternalUpdate(lDelta.ToArray(), cb, state);
    }
    
    /// <summary>
    /// Starts executing the given linq queries on the server, using Multi-query execution. The results can be retrieved per query once the call finished.
    /// </summary>
    /// <param name="Query">Queries to execute.</param>
    /// <param name="cb">AsyncCallback to call once response received.</param>
    /// <param name="state">Opaque state object</param>
    /// <returns>IAsyncResult to use to check call status.</returns>
    public IAsyncResult BeginExecute(IQueryable[] Query, AsyncCallback cb, object state) {
      RequestData[] lInfo;
      Expression[] lExpr;
      PrepareQueries(Query, out lInfo, out lExpr);
      
      LINQRDAAsyncState lState = new LINQRDAAsyncState(cb) { RequestInfo = lInfo, Expression = lExpr };
      // The fill callback is called per query index and stores each result under that query's
      // expression, to be picked up later through CheckAsyncResult.
      lState.AsyncResult = BeginFetchData(lInfo.Select(a => a.RequestInfo).ToArray(), lInfo.Select(a => a.TableName).ToArray(), (anIdx, anOffsets, aReader) => {
        lock (fAsyncResults)
          fAsyncResults[lExpr[anIdx]] = FillMethod(anOffsets, aReader, lInfo[anIdx], lExpr[anIdx]);
      }, lState.Callback, state);

      return lState;
    }

    /// <summary>
    /// Waits for the Asynchronous operation to finish.
    /// </summary>
    /// <param name="ar"></param>
    public void EndExecute(IAsyncResult ar) {
      // ar must be the object returned by BeginExecute, or state is null here.
      LINQRDAAsyncState state = ar as LINQRDAAsyncState;
      EndFetchData(state.AsyncResult);
    }

    /// <summary>
    /// Disables all further support for retrieving async results from queries
    /// </summary>
    public void ClearAsyncResults() {
      lock (fAsyncResults)
        fAsyncResults.Clear();
    }
    
    /// <summary>
    /// Disables support for retrieving an async query's results on all future results.
    /// </summary>
    /// <param name="Query">The query that was already executed</param>
    public void RemoveAsyncResult(System.Linq.IQueryable Query) {
      lock (fAsyncResults)
        fAsyncResults.Remove(Query.Expression);
    }
    
    /// <summary>
    /// Executes the given linq queries on the server, using Multi-query execution. This method returns an array of .NET objects with all results.
    /// </summary>
    /// <param name="Query">Queries to execute.</param>
    /// <returns>object array of results</returns>
    public object[] Execute(IQueryable[] Query) {
      RequestData[] lInfo;
      Expression[] lExpr;
      PrepareQueries(Query, out lInfo, out lExpr);
      
      object[] lResult = new object[Query == null ? 0 : Query.Length];
      // Results are stored by index, so they follow the order of Query. A query whose fill
      // callback never runs stays null.
      FetchData(lInfo.Select(a => a.RequestInfo).ToArray(), lInfo.Select(a => a.TableName).ToArray(), (anIdx, anOffsets, aReader) => {
        lResult[anIdx] = FillMethod(anOffsets, aReader, lInfo[anIdx], lExpr[anIdx]);
      });

      return lResult;
    }    

    /// <summary>
    /// Creates a new instance of T. The instance is automatically added to the table.
    /// </summary>
    /// <typeparam name="T">Type of the row to create</typeparam>
    /// <returns>Instance of T</returns>
    public T NewRow<T>() where T : class, new() {
      var lResult = new T();
      // A change is tracked only with UseBindableClass. Either way, the script provider's OnNewRow
      // still runs.
      if (UseBindableClass) {
        var lTable = GetTable<T>();
        var lChange = lTable.Changes.Add(lTable.Changes.CurrentChangeID);
        lTable.OriginalChanges.Add(new DeltaOrigin<T>(lResult, lChange));
        lChange.Type = ChangeType.Insert;
        
        // take care of autoinc field;
        int n = 0;
        for (int i = 0; i < lTable.fProperties.Length; i++) {
          if (lTable.Schema.Fields[i].LogChanges || lTable.Schema.Fields[i].InPrimaryKey) {
            // An autoinc value of 0 counts as unassigned and takes the next identity value. The
            // cast requires the stored value to be boxed as exactly int, or long for LargeAutoInc.
            if ((lTable.Schema.Fields[i].DataType == DataType.AutoInc && (int)lChange.NewValues.Values[n] == 0) ||
                (lTable.Schema.Fields[i].DataType == DataType.LargeAutoInc && (long)lChange.NewValues.Values[n] == 0)) {
              if (lTable.Schema.Fields[i].DataType == DataType.AutoInc) {
                int lValue = Convert.ToInt32(lTable.fIdentity.GetNextValue());
                lTable.fProperties[i].SetValue(lResult, lValue, null);
                lChange.NewValues.Values[n] = lValue;
              } else {
                long lValue = lTable.fIdentity.GetNextValue();
                lTable.fProperties[i].SetValue(lResult, lValue, null);
                lChange.NewValues.Values[n] = lValue;
              }
            } 
              
            // A key field gets its new value as its old value too, so the change can identify the
            // row.
            if (lTable.Schema.Fields[i].InPrimaryKey)
              lChange.OldValues.Values[n] = lChange.NewValues.Values[n];

            n++;
          }
        }

        // Later edits to the object are copied into this change by InsertWorker.
        if (lResult is INotifyPropertyChanged) {
          var lWorker = new InsertWorker<T>(lResult, GetTable<T>(), lChange);
          (lResult as INotifyPropertyChanged).PropertyChanged += new PropertyChangedEventHandler(lWorker.Changed);
        }
      }
      
      if (InitScriptProvider())
        ScriptProvider.OnNewRow(new LinqRowWrapper<T>(GetTable<T>(), lResult));
      return lResult;
    }

    /// <summary>
    /// Creates a change to insert a new row into the remote table.
    /// </summary>
    /// <typeparam name="T">Type of the table to insert into</typeparam>
    /// <param name="Data">Data for the new row</param>
    /// <returns>DeltaChange describing the inserted row.</returns>
    /// <remarks>The passed instance of T is added into the table; any modifications
    /// made to the object later will be represented in the DeltaChange.</remarks>
    public DeltaChange InsertRow<T>(T Data) where T : class, new() {
      var lTable = GetTable<T>();
      // An instance already tracked, for example one from NewRow, reuses its change, which is
      // found by reference.
      var lOriginal = lTable.OriginalChanges.Find((a) => (a.Table == Data));
      DeltaChange lChange;
      if (lOriginal == null) {
        lChange = lTable.Changes.Add(lTable.Changes.CurrentChangeID);
        lTable.OriginalChanges.Add(new DeltaOrigin<T>(Data, lChange));
      } else
        lChange = lOriginal.OriginalChange;
      lChange.Type = ChangeType.Insert;

      int n = 0;
      for (int i = 0; i < lTable.fProperties.Length; i++) {
        if (lTable.Schema.Fields[i].LogChanges || lTable.Schema.Fields[i].InPrimaryKey) {
          lChange.NewValues.Values[n] = lTable.fProperties[i].GetValue(Data, null);
          
          if ((lTable.Schema.Fields[i].DataType == DataType.AutoInc && (int)lChange.NewValues.Values[n] == 0) ||
              (lTable.Schema.Fields[i].DataType == DataType.LargeAutoInc && (long)lChange.NewValues.Values[n] == 0)) {
            if (lTable.Schema.Fields[i].DataType == DataType.AutoInc) {
              int lValue = Convert.ToInt32(lTable.fIdentity.GetNextValue());
              lTable.fProperties[i].SetValue(Data, lValue, null);
              lChange.NewValues.Values[n] = lValue;
            } else {
              long lValue = lTable.fIdentity.GetNextValue();
              lTable.fProperties[i].SetValue(Data, lValue, null);
              lChange.NewValues.Values[n] = lValue;
            }
          } 

          if (lTable.Schema.Fields[i].InPrimaryKey)
            lChange.OldValues.Values[n] = lChange.NewValues.Values[n];

          n++;
        }
      }

      if (InitScriptProvider())
        ScriptProvider.OnNewRow(new LinqRowWrapper<T>(GetTable<T>(), Data));
      return lChange;
    }

    /// <summary>
    /// Creates a change to delete a row from the remote table.
    /// </summary>
    /// <typeparam name="T">Type of the table to delete from</typeparam>
    /// <param name="Data">Instance of T identifying the row to delete</param>
    /// <returns>DeltaChange describing the deleted row</returns>
    public DeltaChange DeleteRow<T>(T Data) where T : class, new(){
      var lTable = GetTable<T>();
      var lChange = lTable.Changes.Add(lTable.Changes.CurrentChangeID);
      lTable.OriginalChanges.Add(new DeltaOrigin<T>(Data, lChange));
      lChange.Type = ChangeType.Delete;      
      
      int n = 0;
      for (int i = 0; i < lTable.fProperties.Length; i++) {
        if (lTable.Schema.Fields[i].LogChanges || lTable.Schema.Fields[i].InPrimaryKey) {
          lChange.OldValues.Values[n] = lTable.fProperties[i].GetValue(Data, null);
          n++;
        }
      }
      
      if (InitScriptProvider())
        ScriptProvider.BeforeDelete(lChange);
      return lChange;
    }

    /// <summary>
    /// Creates a change to update a row in the remote table
    /// </summary>
    /// <typeparam name="T">Type of the table to insert into</typeparam>
    /// <param name="OriginalData">Data to update</param>
    /// <param name="NewData">Data to be updated</param>
    /// <returns>DeltaChange describing the updated row.</returns>
    public DeltaChange UpdateRow<T>(T OriginalData, T NewData) where T : class, new() {
      var lTable = GetTable<T>();
      // The change is looked up by NewData. An existing change keeps its type, so a pending insert
      // stays an insert.
      var lOriginal = lTable.OriginalChanges.Find((a) => (a.Table == NewData));
      DeltaChange lChange;
      if (lOriginal == null) {
        lChange = lTable.Changes.Add(lTable.Changes.CurrentChangeID);
        lTable.OriginalChanges.Add(new DeltaOrigin<T>(NewData, lChange));
        lChange.Type = ChangeType.Update;
      } else
        lChange = lOriginal.OriginalChange;

      int n = 0;
      for (int i = 0; i < lTable.fProperties.Length; i++) {
        if ((lTable.Schema.Fields[i].LogChanges || lTable.Schema.Fields[i].InPrimaryKey)) {
          lChange.OldValues.Values[n] = lTable.fProperties[i].GetValue(OriginalData, null);
          lChange.NewValues.Values[n] = lTable.fProperties[i].GetValue(NewData, null);
          n++;
        }
      }

      if (InitScriptProvider())
        ScriptProvider.BeforePost(lChange);
      return lChange;
    }

    /// <summary>
    /// Creates a change to update a row in the remote table
    /// </summary>
    /// <typeparam name="T">Type of the row to update</typeparam>
    /// <param name="Data">Instance of T to update</param>
    /// <returns>DeltaChange describing the updated row.</returns>
    /// <remarks>The existing instance will be updated with any later changes made.</remarks>
    public DeltaChange UpdateRow<T>(T Data) where T : class, new() {
      var lTable = GetTable<T>();
      // Always creates a new change. Old values are filled only for key fields.
      var lChange = lTable.Changes.Add(lTable.Changes.CurrentChangeID);
      lTable.OriginalChanges.Add(new DeltaOrigin<T>(Data, lChange));
      lChange.Type = ChangeType.Update;      
      
      int n = 0;
      for (int i = 0; i < lTable.fProperties.Length; i++) {
        if (lTable.Schema.Fields[i].LogChanges || lTable.Schema.Fields[i].InPrimaryKey) {
          if (lTable.Schema.Fields[i].InPrimaryKey)
            lChange.OldValues.Values[n] = lTable.fProperties[i].GetValue(Data, null);
          lChange.NewValues.Values[n] = lTable.fProperties[i].GetValue(Data, null);
          n++;
        }
      }

      if (InitScriptProvider())
        ScriptProvider.BeforePost(lChange);
      return lChange;
    }

    /// <summary>
    /// Creates a clone of a row.
    /// </summary>
    /// <typeparam name="T">Type of the row to clone</typeparam>
    /// <param name="aInput">Instance of T to clone</param>
    /// <returns>New instance containing the <em>original</em> contents of the old row.</returns>
    /// <remarks>If the source object implements ICloneable the Clone method is used, elsewise properties are copied.</remarks>
    public T CloneTable<T>(T aInput) where T : class, new() {
      // An ICloneable row uses its own Clone. Otherwise only the table's properties are copied,
      // shallowly.
      if (aInput is ICloneable)
        return (T)(aInput as ICloneable).Clone();
      
      T lResult = new T();
      var lTable = GetTable<T>();
      for (int i = 0; i < lTable.fProperties.Length; i++) {
        lTable.fProperties[i].SetValue(lResult, lTable.fProperties[i].GetValue(aInput, null), null);
      }
      return lResult;
    }

    /// <summary>
    /// Returns the remote table for the given type, creating it on first use.
    /// </summary>
    /// <typeparam name="T">Type describing the table</typeparam>
    /// <returns>RemoteTable of T</returns>
    public RemoteTable<T> GetTable<T>() where T : class, new() {
      RemoteTable<T> lResult;
      string name = typeof(T).ToString();
      if (fTables.ContainsKey(name))
        lResult = fTables[name] as RemoteTable<T>;
      else {
        lResult = new RemoteTable<T>(this);
        fTables.Add(name, lResult);
      }
      return lResult;
    }

    /// <summary>
    /// Returns the remote table for the given type, queried with the given parameters.
    /// </summary>
    /// <typeparam name="T">Type describing the table</typeparam>
    /// <param name="Parameters">Parameters to pass with the request. May be null or empty</param>
    /// <returns>Query on the RemoteTable of T</returns>
    public RemoteTableQuery<T> GetTable<T>(DataParameter[] Parameters) where T : class, new() {
      RemoteTable<T> lBase = GetTable<T>();
      // Null or empty parameters give the plain table.
      if ((Parameters != null ? Parameters.Length : 0) > 0)
        return ParameterizedRequest.WithParameters(lBase, Parameters);
      else
        return lBase;
    }
    
    /// <summary>
    /// Fires when changes are about to be applied.
    /// </summary>
    /// <remarks>This can be used to modify existing rows and table structures before they are applied.</remarks>
    public event OnApplyChangesHandler OnApplyChanges;
  }
}
