// Stand-in for the Data Abstract framework: requests, the DataAbstractService on Firebird, its proxies, invoker and activator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using BranoMex.DataAbstract.Expressions;
using BranoMex.DataAbstract.Schema;
using BranoMex.SDK;
using BranoMex.SDK.Server;
using FirebirdSql.Data.FirebirdClient;

namespace BranoMex.DataAbstract.Server
{
    /// <summary>
    /// Request classes carry table names, parameters, a where-expression in XML or a SQL text to
    /// the service, and the proxies send each call by method name under the interface name
    /// DataAbstractService. DataAbstractService opens a Firebird connection only on the outermost
    /// call, counting nested calls in fDepth, and calls the ScriptProvider hooks around reads,
    /// commits and rollbacks. It reads a table either by building a SELECT from the schema or by
    /// rewriting a given SQL text. It writes deltas inside one transaction. MemorySession keeps
    /// each client's values and roles in a static dictionary keyed by client id.
    /// </summary>
    public class DataParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>The sort order a request asks for (the stand-in's service does not sort).</summary>
    public class ColumnSorting
    {
    }

    /// <summary>A request of all fields of a table.</summary>
    public class TableRequestInfo
    {
        public DataParameter[] Parameters { get; set; }
        public bool IncludeSchema { get; set; }
        /// <summary>The most rows to answer; -1 for all.</summary>
        public int MaxRecords { get; set; } = -1;
        public string UserFilter { get; set; }
    }

    /// <summary>A request of some fields (all when none are named) of the rows that match a where-expression (XML).</summary>
    public class TableRequestInfoV5 : TableRequestInfo
    {
        public XmlNode WhereClause { get; set; }
        public string[] DynamicSelectFieldNames { get; set; }
        public ColumnSorting Sorting { get; set; }
    }

    /// <summary>A request by SQL (as QueryFormatter writes it; parameters :name).</summary>
    public class TableRequestInfoV6 : TableRequestInfoV5
    {
        public string Sql { get; set; }
    }

    public interface IDataAbstractService : IROService
    {
        string GetSchema(string aFilter);
        byte[] GetData(string[] aTableNameArray, TableRequestInfo[] aTableRequestInfoArray);
        byte[] UpdateData(byte[] aDelta);
    }

    public interface IDataAbstractService_Async : IROService_Async
    {
        IAsyncResult BeginGetData(string[] aTableNameArray, TableRequestInfo[] aTableRequestInfoArray, AsyncCallback aCallback, object aUserData);
        byte[] EndGetData(IAsyncResult aAsyncResult);
        IAsyncResult BeginUpdateData(byte[] aDelta, AsyncCallback aCallback, object aUserData);
        byte[] EndUpdateData(IAsyncResult aAsyncResult);
    }

    public class DataAbstractService_Proxy : Proxy, IDataAbstractService
    {
        public DataAbstractService_Proxy(IMessage aMessage, IClientChannel aClientChannel)
            : base(aMessage, aClientChannel, null)
        {
        }

        public DataAbstractService_Proxy(IMessage aMessage, IClientChannel aClientChannel, string aOverrideInterfaceName)
            : base(aMessage, aClientChannel, aOverrideInterfaceName)
        {
        }

        public DataAbstractService_Proxy(IRemoteService aRemoteService)
            : base(aRemoteService, null)
        {
        }

        public DataAbstractService_Proxy(IRemoteService aRemoteService, string aOverrideInterfaceName)
            : base(aRemoteService, aOverrideInterfaceName)
        {
        }

        protected override string __GetInterfaceName()
        {
            return "DataAbstractService";
        }

        public string GetSchema(string aFilter)
        {
            return (string)__Call("GetSchema", aFilter);
        }

        public byte[] GetData(string[] aTableNameArray, TableRequestInfo[] aTableRequestInfoArray)
        {
            return (byte[])__Call("GetData", aTableNameArray, aTableRequestInfoArray);
        }

        public byte[] UpdateData(byte[] aDelta)
        {
            return (byte[])__Call("UpdateData", aDelta);
        }
    }

    public class DataAbstractService_AsyncProxy : Proxy, IDataAbstractService_Async
    {
        public DataAbstractService_AsyncProxy(IMessage aMessage, IClientChannel aClientChannel)
            : base(aMessage, aClientChannel, null)
        {
        }

        public DataAbstractService_AsyncProxy(IMessage aMessage, IClientChannel aClientChannel, string aOverrideInterfaceName)
            : base(aMessage, aClientChannel, aOverrideInterfaceName)
        {
        }

        public DataAbstractService_AsyncProxy(IRemoteService aRemoteService)
            : base(aRemoteService, null)
        {
        }

        public DataAbstractService_AsyncProxy(IRemoteService aRemoteService, string aOverrideInterfaceName)
            : base(aRemoteService, aOverrideInterfaceName)
        {
        }

        protected override string __GetInterfaceName()
        {
            return "DataAbstractService";
        }

        public IAsyncResult BeginGetData(string[] aTableNameArray, TableRequestInfo[] aTableRequestInfoArray, AsyncCallback aCallback, object aUserData)
        {
            return __BeginCall("GetData", new object[] { aTableNameArray, aTableRequestInfoArray }, aCallback, aUserData);
        }

        public byte[] EndGetData(IAsyncResult aAsyncResult)
        {
            return (byte[])__EndCall(aAsyncResult);
        }

        public IAsyncResult BeginUpdateData(byte[] aDelta, AsyncCallback aCallback, object aUserData)
        {
            return __BeginCall("UpdateData", new object[] { aDelta }, aCallback, aUserData);
        }

        public byte[] EndUpdateData(IAsyncResult aAsyncResult)
        {
            return (byte[])__EndCall(aAsyncResult);
        }
    }

    public class DataAbstractService_Invoker : Invoker
    {
        public DataAbstractService_Invoker()
            : base(typeof(IDataAbstractService))
        {
        }
    }

    public abstract class DataAbstractService_Activator : IServiceActivator
    {
        public abstract IROService CreateInstance();
    }

    /// <summary>A session kept in memory for each client id.</summary>
    internal class MemorySession : IScriptSession
    {
        private static Dictionary<Guid, MemorySession> fSessions = new Dictionary<Guid, MemorySession>();
        private Dictionary<string, object> fValues = new Dictionary<string, object>();
        private List<string> fRoles = new List<string>();

        public static MemorySession ForClient(Guid aClientID)
        {
            lock (fSessions)
            {
                MemorySession lSession;
                if (fSessions.TryGetValue(aClientID, out lSession))
                    lSession.New = false;
                else
                    fSessions.Add(aClientID, lSession = new MemorySession { ID = aClientID.ToString(), New = true });
                return lSession;
            }
        }

        public string ID { get; private set; }
        public bool New { get; private set; }
        /// <summary>
        /// In this stub a session never expires, and its Timeout is fixed at 0. In the library,
        /// session managers drop a session once it has been idle past its timeout.
        /// </summary>
        public bool Expired { get { return false; } }
        public int Timeout { get { return 0; } }

        public string[] Roles
        {
            get { return fRoles.ToArray(); }
            set { fRoles = new List<string>(value); }
        }

        public object this[string aKey]
        {
            get { object lValue; return fValues.TryGetValue(aKey, out lValue) ? lValue : null; }
            set { fValues[aKey] = value; }
        }

        public void AddRole(string aName)
        {
            if (!HasRole(aName))
                fRoles.Add(aName);
        }

        public void RemoveRole(string aName)
        {
            fRoles.Remove(aName);
        }

        public bool HasRole(string aName)
        {
            return fRoles.Contains(aName);
        }
    }

    /// <summary>
    /// A Data Abstract service on Firebird (connection string from env BACKEND_FIREBIRD). Its schema is the embedded
    /// resource "&lt;ServiceSchemaName&gt;.daSchema" of the service's assembly; a schema table is the database table of
    /// the same name, a field the column of the same name. It is the IServerScriptContext of its ScriptProvider.
    /// </summary>
    public class DataAbstractService : BranoMex.SDK.Server.Service, IDataAbstractService, IServerScriptContext
    {
        private const string cDefaultConnection = "DataSource=localhost;Port=3050;Database=/var/lib/firebird/3.0/data/backend.fdb;User=BACKEND;Password=backend;Charset=UTF8";
        private Schema.Schema fSchema;
        private MemorySession fSession;
        private FbConnection fConnection;
        private FbTransaction fTransaction;
        private int fDepth;

        public bool AcquireConnection { get; set; }
        public Bin2DataStreamer ServiceDataStreamer { get; set; }
        public string ServiceSchemaName { get; set; }
        public IScriptProvider ScriptProvider { get; set; }

        internal Schema.Schema ServiceSchema
        {
            get
            {
                if (fSchema == null)
                {
                    string lName = ServiceSchemaName + ".daSchema";
                    Stream lStream = GetType().Assembly.GetManifestResourceStream(lName);
                    if (lStream == null)
                        throw new DAException("Schema resource '{0}' not found in {1}", lName, GetType().Assembly.GetName().Name);
                    fSchema = new Schema.Schema();
                    using (var lReader = new StreamReader(lStream))
                        fSchema.LoadFromXml(lReader.ReadToEnd());
                }
                return fSchema;
            }
        }

        #region IServerScriptContext
        bool IScriptContext.IsServer { get { return true; } }
        IScriptSession IScriptContext.Session { get { return fSession ?? (fSession = MemorySession.ForClient(ClientID)); } }
        Schema.Schema IScriptContext.Schema { get { return ServiceSchema; } }
        int IServerScriptContext.ConnectionCount { get { return 1; } }
        int IServerScriptContext.CurrentConnection { get { return 0; } set { } }
        string IServerScriptContext.GetConnectionName(int aIndex) { return "Firebird"; }
        string IServerScriptContext.GetConnectionType(int aIndex) { return "Firebird"; }

        public LocalDataAdapter CreateLDA()
        {
            return new LocalDataAdapter(this);
        }
        #endregion

        /// <summary>The schema's XML (aFilter is not applied).</summary>
        public string GetSchema(string aFilter)
        {
            return ServiceSchema.SaveToXml();
        }

        /// <summary>One table per requested name, in request order (see ReadTable), streamed by ServiceDataStreamer.</summary>
        public byte[] GetData(string[] aTableNameArray, TableRequestInfo[] aTableRequestInfoArray)
        {
            return WithConnection(() =>
            {
                if (ScriptProvider != null)
                    ScriptProvider.BeforeGetData(aTableNameArray, aTableRequestInfoArray);
                var lTables = new System.Data.DataTable[aTableNameArray.Length];
                for (int i = 0; i < lTables.Length; i++)
                    lTables[i] = ReadTable(aTableNameArray[i], aTableRequestInfoArray[i]);
                if (ScriptProvider != null)
                    ScriptProvider.AfterGetData(aTableNameArray, aTableRequestInfoArray);
                return ServiceDataStreamer.WriteTables(lTables);
            });
        }

        /// <summary>Applies the streamed deltas (see ProcessDeltas) and answers them with each change's status and message.</summary>
        public byte[] UpdateData(byte[] aDelta)
        {
            Delta[] lDeltas = ServiceDataStreamer.ReadDeltas(aDelta);
            ProcessDeltas(lDeltas);
            return ServiceDataStreamer.WriteDeltas(lDeltas);
        }

        private T WithConnection<T>(Func<T> aWork)
        {
            if (fDepth == 0)
            {
                if (!AcquireConnection)
                    throw new DAException("The service {0} does not acquire a connection", GetType().Name);
                // The connection string comes from the environment, or from the built-in default
                // when that is missing. In the library, a service takes its connection from its
                // connection manager instead.
                fConnection = new FbConnection(Environment.GetEnvironmentVariable("BACKEND_FIREBIRD") ?? cDefaultConnection);
                fConnection.Open();
                if (ScriptProvider != null)
                    ScriptProvider.Context = this;
            }
            fDepth++;
            try
            {
                return aWork();
            }
            finally
            {
                if (--fDepth == 0)
                {
                    fConnection.Dispose();
                    fConnection = null;
                }
            }
        }

        private FbCommand NewCommand(string aSql, IEnumerable<KeyValuePair<string, object>> aParameters)
        {
            var lCommand = new FbCommand(aSql, fConnection, fTransaction);
            foreach (var lParameter in aParameters)
                if (Regex.IsMatch(aSql, "@" + Regex.Escape(lParameter.Key) + @"\b", RegexOptions.IgnoreCase))
                    lCommand.Parameters.AddWithValue("@" + lParameter.Key, lParameter.Value ?? DBNull.Value);
            return lCommand;
        }

        /// <summary>
        /// Answers one request: a TableRequestInfoV6's SQL (turned into Firebird SQL), else the table aName's
        /// DynamicSelectFieldNames (all fields when none) of the rows its where-expression matches (all when none),
        /// columns named by the schema's fields.
        /// </summary>
        internal System.Data.DataTable ReadTable(string aName, TableRequestInfo aRequest)
        {
            return WithConnection(() =>
            {
                var lV5 = aRequest as TableRequestInfoV5;
                var lV6 = aRequest as TableRequestInfoV6;
                DataParameter[] lParameters = (aRequest == null ? null : aRequest.Parameters) ?? new DataParameter[0];
                var lValues = lParameters.Select(a => new KeyValuePair<string, object>(a.Name, a.Value)).ToList();
                string[] lParameterNames = lParameters.Select(a => a.Name).ToArray();
                object[] lParameterValues = lParameters.Select(a => a.Value).ToArray();
                bool lAllowed = true;
                string lSql;
                string[] lColumns = null;
                if (lV6 != null && !String.IsNullOrEmpty(lV6.Sql))
                {
                    if (ScriptProvider != null)
                        ScriptProvider.ValidateDirectSQLAccess(lV6.Sql, lParameterNames, lParameterValues, ref lAllowed);
                    if (!lAllowed)
                        throw new DAException("Direct SQL access is not allowed");
                    // the strings that + may join: the string fields of the tables the SQL reads (-1), and the string parameters by their length
                    var lStrings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (SchemaDataTable lTable in Regex.Matches(lV6.Sql, @"\[(\w+)\]\s+AS\s+\[").Cast<Match>().Select(a => ServiceSchema.FindDataset(a.Groups[1].Value)).Where(a => a != null))
                        foreach (SchemaField lField in lTable.Fields.Where(a => FieldUtils.DataTypeToType(a.DataType) == typeof(string)))
                            lStrings[lField.Name] = -1;
                    foreach (DataParameter lParameter in lParameters.Where(a => a.Value is string))
                        lStrings[lParameter.Name] = ((string)lParameter.Value).Length;
                    lSql = ToFirebirdSql(lV6.Sql, lStrings);
                }
                else
                {
                    SchemaDataTable lTable = ServiceSchema.FindDataset(aName);
                    if (lTable == null)
                        throw new DAException("Unknown data table '{0}'", aName);
                    if (ScriptProvider != null)
                        ScriptProvider.ValidateDataTableAccess(lTable.Name, lParameterNames, lParameterValues, ref lAllowed);
                    if (!lAllowed)
                        throw new DAException("Access to data table '{0}' is not allowed", lTable.Name);
                    lColumns = lV5 != null && lV5.DynamicSelectFieldNames != null && lV5.DynamicSelectFieldNames.Length > 0
                        ? lV5.DynamicSelectFieldNames.Select(a => FindField(lTable, a).Name).ToArray()
                        : lTable.Fields.Select(a => a.Name).ToArray();
                    var lText = new StringBuilder("SELECT ");
                    if (aRequest != null && aRequest.MaxRecords >= 0)
                        lText.Append("FIRST ").Append(aRequest.MaxRecords).Append(' ');
                    lText.Append(String.Join(", ", lColumns)).Append(" FROM ").Append(lTable.Name);
                    WhereExpression lWhere = lV5 == null ? null : WhereExpression.FromXmlNode(lV5.WhereClause);
                    if (lWhere != null)
                    {
                        var lConstants = new List<object>();
                        lText.Append(" WHERE ");
                        lWhere.ToSql(lText, lConstants);
                        lValues.AddRange(lConstants.Select((a, i) => new KeyValuePair<string, object>("w" + i, a)));
                    }
                    lSql = lText.ToString();
                }
                var lResult = new System.Data.DataTable(aName);
                using (FbCommand lCommand = NewCommand(lSql, lValues))
                using (FbDataReader lReader = lCommand.ExecuteReader())
                {
                    for (int i = 0; i < lReader.FieldCount; i++)
                    {
                        string lColumn = lColumns != null ? lColumns[i] : lReader.GetName(i);
                        lResult.Columns.Add(lResult.Columns.Contains(lColumn) ? lColumn + i : lColumn, lReader.GetFieldType(i));
                    }
                    var lRow = new object[lReader.FieldCount];
                    while (lReader.Read())
                    {
                        lReader.GetValues(lRow);
                        lResult.Rows.Add(lRow);
                    }
                }
                return lResult;
            });
        }

        private static SchemaField FindField(SchemaDataTable aTable, string aName)
        {
            SchemaField lField = aTable.Fields.FindItem(aName);
            if (lField == null)
                throw new DAException("Unknown field '{0}' of data table '{1}'", aName, aTable.Name);
            return lField;
        }

        /// <summary>
        /// Turns QueryFormatter's SQL into Firebird SQL: brackets dropped, :name to @name (cast to VARCHAR of its length when
        /// aStrings names it, as Firebird cannot tell its type beside ||), + beside a string literal or a field or parameter
        /// that aStrings names to ||, TRIM(BOTH x) to TRIM(BOTH FROM x), TOP (n) to FIRST (n) placed (with SKIP) ahead of DISTINCT.
        /// </summary>
        internal static string ToFirebirdSql(string aSql, IDictionary<string, int> aStrings)
        {
            var lResult = new StringBuilder();
            for (int i = 0; i < aSql.Length; i++)
            {
                char lChar = aSql[i];
                if (lChar == '\'')
                {
                    int lEnd = i;
                    do
                        lEnd = aSql.IndexOf('\'', lEnd + 1);
                    while (lEnd >= 0 && lEnd + 1 < aSql.Length && aSql[lEnd + 1] == '\'' && ++lEnd > 0);
                    if (lEnd < 0)
                        lEnd = aSql.Length - 1;
                    lResult.Append(aSql, i, lEnd - i + 1);
                    i = lEnd;
                }
                else if (lChar == ':' && i + 1 < aSql.Length && (Char.IsLetter(aSql[i + 1]) || aSql[i + 1] == '_'))
                {
                    string lName = Regex.Match(aSql.Substring(i + 1), @"^\w+").Value;
                    lResult.Append(aStrings.TryGetValue(lName, out int lLength) && lLength >= 0 ? "CAST(@" + lName + " AS VARCHAR(" + Math.Max(1, lLength) + "))" : "@" + lName);
                    i += lName.Length;
                }
                else if (lChar == '+' && (lResult.ToString().TrimEnd().EndsWith("'") || aSql.Substring(i + 1).TrimStart().StartsWith("'")
                    || aStrings.ContainsKey(Regex.Match(aSql.Substring(0, i), @"(\w+)\]?\s*$").Groups[1].Value)
                    || aStrings.ContainsKey(Regex.Match(aSql.Substring(i + 1), @"^\s*(?:\[\w+\]\.)?\[?:?(\w+)").Groups[1].Value)))
                    lResult.Append("||");
                else if (lChar != '[' && lChar != ']')
                    lResult.Append(lChar);
            }
            string lText = Regex.Replace(lResult.ToString(), @"TRIM\(\s*(BOTH|LEADING|TRAILING)\s+", "TRIM($1 FROM ", RegexOptions.IgnoreCase);
            return Regex.Replace(lText, @"SELECT\s+(DISTINCT\s+)?(?:TOP\s*(\([^()]*\))\s*)?(SKIP\s*\([^()]*\)\s*)?", a =>
                "SELECT " + (a.Groups[2].Success ? "FIRST " + a.Groups[2].Value + " " : "") + a.Groups[3].Value + a.Groups[1].Value,
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Applies deltas in one transaction (or in the one already open): each change is inserted, updated or deleted by
        /// its primary key and marked Confirmed, or marked Failed with its error's message (an update or delete that
        /// touches no row fails). An insert gets back its auto-increment and server-refreshed fields from the database.
        /// When ProcessError says not to continue, the transaction is rolled back and the error raised.
        /// </summary>
        internal void ProcessDeltas(Delta[] aDeltas)
        {
            WithConnection(() =>
            {
                bool lOwn = fTransaction == null;
                if (lOwn)
                {
                    if (ScriptProvider != null)
                        ScriptProvider.CreateTransaction();
                    fTransaction = fConnection.BeginTransaction();
                }
                try
                {
                    foreach (Delta lDelta in aDeltas)
                        ProcessDelta(lDelta);
                    if (lOwn)
                    {
                        if (ScriptProvider != null)
                            ScriptProvider.BeforeCommit();
                        fTransaction.Commit();
                        if (ScriptProvider != null)
                            ScriptProvider.AfterCommit();
                    }
                }
                catch
                {
                    if (lOwn)
                    {
                        if (ScriptProvider != null)
                            ScriptProvider.BeforeRollback();
                        fTransaction.Rollback();
                        if (ScriptProvider != null)
                            ScriptProvider.AfterRollback();
                    }
                    throw;
                }
                finally
                {
                    if (lOwn)
                    {
                        fTransaction.Dispose();
                        fTransaction = null;
                    }
                }
                return 0;
            });
        }

        private void ProcessDelta(Delta aDelta)
        {
            if (ScriptProvider != null)
                ScriptProvider.BeforeProcessDelta(aDelta);
            SchemaDataTable lTable = ServiceSchema.FindDataset(aDelta.Name);
            foreach (DeltaChange lChange in aDelta.Changes.ToArray())
            {
                bool lCanRemove = false;
                try
                {
                    if (lTable == null)
                        throw new DAException("Unknown data table '{0}'", aDelta.Name);
                    if (ScriptProvider != null)
                        ScriptProvider.BeforeProcessDeltaChange(aDelta, lChange, false, ref lCanRemove);
                    bool lRefreshed = ApplyChange(lTable, lChange);
                    lChange.Status = ChangeStatus.Confirmed;
                    lChange.Message = null;
                    if (ScriptProvider != null)
                        ScriptProvider.AfterProcessDeltaChange(aDelta, lChange, lRefreshed);
                    if (lCanRemove)
                        aDelta.Remove(lChange);
                }
                catch (Exception e)
                {
                    Exception lError = e;
                    bool lCanContinue = true;
                    if (ScriptProvider != null)
                        ScriptProvider.ProcessError(aDelta, lChange, ref lCanContinue, ref lError);
                    lChange.Status = ChangeStatus.Failed;
                    lChange.Message = lError.Message;
                    if (!lCanContinue)
                        throw lError;
                }
            }
            if (ScriptProvider != null)
                ScriptProvider.AfterProcessDelta(aDelta);
        }

        /// <summary>Runs one change's SQL; answers whether values were refreshed from the database.</summary>
        private bool ApplyChange(SchemaDataTable aTable, DeltaChange aChange)
        {
            SchemaField[] lFields = aChange.Delta.LoggedFields.Select(a => FindField(aTable, a.Name)).ToArray();
            var lValues = new List<KeyValuePair<string, object>>();
            var lKey = new List<string>();
            for (int i = 0; i < lFields.Length; i++)
            {
                lValues.Add(new KeyValuePair<string, object>("n" + i, aChange.NewValues[i]));
                lValues.Add(new KeyValuePair<string, object>("o" + i, aChange.OldValues[i]));
                if (lFields[i].InPrimaryKey)
                    lKey.Add(lFields[i].Name + " = @o" + i);
            }
            if (aChange.Type != ChangeType.Insert && lKey.Count == 0)
                throw new DAException("The data table '{0}' has no primary key", aTable.Name);
            string lWhere = " WHERE " + String.Join(" AND ", lKey);
            string lSql;
            switch (aChange.Type)
            {
                case ChangeType.Insert:
                    var lColumns = Enumerable.Range(0, lFields.Length).Where(i => !lFields[i].IsAutoInc).ToArray();
                    var lRefreshed = Enumerable.Range(0, lFields.Length).Where(i => lFields[i].IsAutoInc || lFields[i].ServerAutoRefresh).ToArray();
                    lSql = "INSERT INTO " + aTable.Name + (lColumns.Length == 0 ? " DEFAULT VALUES"
                        : " (" + String.Join(", ", lColumns.Select(i => lFields[i].Name)) + ") VALUES (" + String.Join(", ", lColumns.Select(i => "@n" + i)) + ")");
                    if (lRefreshed.Length == 0)
                    {
                        using (FbCommand lCommand = NewCommand(lSql, lValues))
                            lCommand.ExecuteNonQuery();
                        return false;
                    }
                    lSql += " RETURNING " + String.Join(", ", lRefreshed.Select(i => lFields[i].Name));
                    using (FbCommand lCommand = NewCommand(lSql, lValues))
                    using (FbDataReader lReader = lCommand.ExecuteReader())
                    {
                        lReader.Read();
                        for (int i = 0; i < lRefreshed.Length; i++)
                            aChange.NewValues[lRefreshed[i]] = lReader.IsDBNull(i) ? null : lReader.GetValue(i);
                    }
                    return true;
                case ChangeType.Update:
                    var lSets = Enumerable.Range(0, lFields.Length).Where(i => !lFields[i].InPrimaryKey && !lFields[i].IsAutoInc && aChange.get_Changed(i)).ToArray();
                    if (lSets.Length == 0)
                        return false;
                    lSql = "UPDATE " + aTable.Name + " SET " + String.Join(", ", lSets.Select(i => lFields[i].Name + " = @n" + i)) + lWhere;
                    break;
                default:
                    lSql = "DELETE FROM " + aTable.Name + lWhere;
                    break;
            }
            using (FbCommand lCommand = NewCommand(lSql, lValues))
                if (lCommand.ExecuteNonQuery() == 0)
                    throw new DAException("{0} of {1} failed: no row has {2}", aChange.Type, aTable.Name,
                        String.Join(", ", Enumerable.Range(0, lFields.Length).Where(i => lFields[i].InPrimaryKey).Select(i => lFields[i].Name + " = " + aChange.OldValues[i])));
            return false;
        }
    }
}
