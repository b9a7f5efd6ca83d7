// Stand-in for the Data Abstract framework: data adapters, the data streamer, exceptions and the scripting interfaces.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using BranoMex.DataAbstract.Expressions;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract
{
    public enum FailureBehavior { Ignore, Raise, ShowDialog, ShowDialogAndRaise }

    public class DAException : Exception
    {
        public DAException(string aMessage)
            : base(aMessage)
        {
        }

        public DAException(string aFormat, params object[] aArgs)
            : base(String.Format(aFormat, aArgs))
        {
        }
    }

    public class DAUpdatesFailedException : DAException
    {
        public DAUpdatesFailedException(string aMessage, DeltaChange[] aFailedChanges)
            : base(aMessage)
        {
            FailedChanges = aFailedChanges;
        }

        public DeltaChange[] FailedChanges { get; private set; }
    }

    /// <summary>The licence check of the components: it always refuses.</summary>
    public class ROLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext aContext, Type aType, object aInstance, bool aAllowExceptions)
        {
            if (aAllowExceptions)
                throw new LicenseException(aType, aInstance, "No licence is available for " + aType.Name + ".");
            return null;
        }
    }

    #region Scripting interfaces
    /// <summary>A row a business rule sees: previous (old) and current (new) values, by position or by field name.</summary>
    public interface IRowHelper
    {
        string TableName { get; }
        int FieldCount { get; }
        object get_PreviousValues(int aIndex);
        object get_PreviousValues(string aName);
        object get_CurrentValues(int aIndex);
        object get_CurrentValues(string aName);
        void set_CurrentValues(int aIndex, object aValue);
        void set_CurrentValues(string aName, object aValue);
        DataType get_FieldType(int aIndex);
        string get_FieldName(int aIndex);
        bool get_Changed(int aIndex);
        bool get_Changed(string aName);
    }

    public interface IScriptSession
    {
        string ID { get; }
        bool New { get; }
        bool Expired { get; }
        int Timeout { get; }
        string[] Roles { get; set; }
        object this[string aKey] { get; set; }
        void AddRole(string aName);
        void RemoveRole(string aName);
        bool HasRole(string aName);
    }

    public interface IScriptContext
    {
        bool IsServer { get; }
        IScriptSession Session { get; }
        Schema.Schema Schema { get; }
    }

    public interface IServerScriptContext : IScriptContext
    {
        int ConnectionCount { get; }
        int CurrentConnection { get; set; }
        string GetConnectionName(int aIndex);
        string GetConnectionType(int aIndex);
        LocalDataAdapter CreateLDA();
    }

    public interface IRelativityServerScriptContext : IServerScriptContext
    {
        int SchemaCount { get; }
        string DefaultSchema { get; set; }
        Schema.Schema get_Schema(int aIndex);
        Schema.Schema get_Schema(string aName);
        string get_SchemaName(int aIndex);
    }

    /// <summary>The business-rules hooks that an adapter (rows) and a server (data, deltas, transactions) call.</summary>
    public interface IScriptProvider
    {
        IScriptContext Context { get; set; }
        void OnNewRow(IRowHelper aRow);
        void BeforePost(IRowHelper aRow);
        void BeforeDelete(IRowHelper aRow);
        void ValidateDataTableAccess(string aName, string[] aParameterNames, object[] aParameterValues, ref bool aAllowed);
        void ValidateDirectSQLAccess(string aSQL, string[] aParameterNames, object[] aParameterValues, ref bool aAllowed);
        void BeforeGetData(string[] aTables, TableRequestInfo[] aRequestInfo);
        void AfterGetData(string[] aTables, TableRequestInfo[] aRequestInfo);
        void BeforeProcessDelta(Delta aDelta);
        void AfterProcessDelta(Delta aDelta);
        void BeforeProcessDeltaChange(Delta aDelta, DeltaChange aChange, bool aWasRefreshed, ref bool aCanRemove);
        void AfterProcessDeltaChange(Delta aDelta, DeltaChange aChange, bool aWasRefreshed);
        void ProcessError(Delta aDelta, DeltaChange aChange, ref bool aCanContinue, ref Exception aError);
        void CreateTransaction();
        void BeforeCommit();
        void AfterCommit();
        void BeforeRollback();
        void AfterRollback();
    }
    #endregion

    /// <summary>
    /// An IAsyncResult standing for another one (AsyncResult); Callback is the callback to hand to the wrapped call:
    /// it calls this wrapper's own callback with the wrapper.
    /// </summary>
    public class AsyncResultWrapper : IAsyncResult
    {
        private AsyncCallback fCallback;

        public AsyncResultWrapper(AsyncCallback aCallback)
        {
            fCallback = aCallback;
        }

        public IAsyncResult AsyncResult { get; set; }

        public AsyncCallback Callback
        {
            get { return Completed; }
        }

        private void Completed(IAsyncResult aResult)
        {
            if (AsyncResult == null)
                AsyncResult = aResult;
            if (fCallback != null)
                fCallback(this);
        }

        public object AsyncState { get { return AsyncResult.AsyncState; } }
        public WaitHandle AsyncWaitHandle { get { return AsyncResult.AsyncWaitHandle; } }
        public bool CompletedSynchronously { get { return AsyncResult != null && AsyncResult.CompletedSynchronously; } }
        public bool IsCompleted { get { return AsyncResult != null && AsyncResult.IsCompleted; } }
    }

    public abstract class BaseDataAdapter : Component
    {
        protected Schema.Schema fSchema;

        protected BaseDataAdapter()
        {
        }

        protected BaseDataAdapter(IContainer aContainer)
        {
            aContainer.Add(this);
        }

        /// <summary>The schema, read (ReadSchema) on first use.</summary>
        public Schema.Schema Schema
        {
            get
            {
                if (fSchema == null)
                    fSchema = ReadSchema();
                return fSchema;
            }
        }

        public IScriptProvider ScriptProvider { get; set; }

        [DefaultValue(true)]
        public bool AutoLoadScripts { get; set; } = true;

        [DefaultValue(FailureBehavior.Raise)]
        public FailureBehavior FailureBehavior { get; set; } = FailureBehavior.Raise;

        protected abstract Schema.Schema ReadSchema();

        /// <summary>Sends the deltas and puts the server's answer back into the same array slots.</summary>
        protected abstract void InternalUpdate(Delta[] aDeltas);

        protected abstract IAsyncResult BeginInternalUpdate(Delta[] aDeltas, AsyncCallback aCallback, object aState);

        /// <summary>Adds each failed change of aDelta to aFailedChanges and its message to aMessages.</summary>
        protected internal void CheckFailures(Delta aDelta, List<DeltaChange> aFailedChanges, StringBuilder aMessages)
        {
            foreach (DeltaChange lChange in aDelta)
                if (lChange.Status == ChangeStatus.Failed)
                {
                    aFailedChanges.Add(lChange);
                    aMessages.AppendLine(aDelta.Name + ": " + lChange.Message);
                }
        }
    }

    /// <summary>The remote adapter of the framework (only its type is used here).</summary>
    public abstract class RemoteDataAdapter : BaseDataAdapter
    {
    }

    /// <summary>An adapter over a DataAbstractService in the same process (a business rule's "lda").</summary>
    public class LocalDataAdapter : BaseDataAdapter
    {
        private DataAbstractService fService;

        public LocalDataAdapter(DataAbstractService aService)
        {
            fService = aService;
        }

        protected override Schema.Schema ReadSchema()
        {
            return fService.ServiceSchema;
        }

        /// <summary>Fills aTable with the rows of the table named aTable.TableName that match aWhere (all when null).</summary>
        public void Fill(DataTable aTable, WhereExpression aWhere, bool aApplySchema)
        {
            var lRequest = new TableRequestInfoV5 { WhereClause = aWhere == null ? null : aWhere.ToXmlNode() };
            Fill(aTable, lRequest, aApplySchema);
        }

        /// <summary>Fills aTable with the answer to aRequest (for aTable.TableName); aApplySchema adds the answer's missing columns.</summary>
        public void Fill(DataTable aTable, TableRequestInfo aRequest, bool aApplySchema)
        {
            DataTable lResult = fService.ReadTable(aTable.TableName, aRequest);
            lResult.TableName = aTable.TableName;
            aTable.Merge(lResult, false, aApplySchema ? MissingSchemaAction.Add : MissingSchemaAction.Ignore);
        }

        /// <summary>Applies aDeltas; failed changes raise DAUpdatesFailedException unless FailureBehavior ignores them.</summary>
        public void Update(Delta[] aDeltas)
        {
            InternalUpdate(aDeltas);
            var lFailed = new List<DeltaChange>();
            var lMessages = new StringBuilder();
            foreach (Delta lDelta in aDeltas)
                CheckFailures(lDelta, lFailed, lMessages);
            if (lFailed.Count > 0 && (FailureBehavior == FailureBehavior.Raise || FailureBehavior == FailureBehavior.ShowDialogAndRaise))
                throw new DAUpdatesFailedException("One or more updates failed to apply.\r\n\r\n" + lMessages, lFailed.ToArray());
        }

        protected override void InternalUpdate(Delta[] aDeltas)
        {
            fService.ProcessDeltas(aDeltas);
        }

        protected override IAsyncResult BeginInternalUpdate(Delta[] aDeltas, AsyncCallback aCallback, object aState)
        {
            return BranoMex.SDK.AsyncCall.Begin(() => { InternalUpdate(aDeltas); return null; }, aCallback, aState);
        }
    }

    /// <summary>
    /// Tables and deltas to bytes and back. A value is a type tag and its binary form; a table is its name, its columns
    /// (name, type) and its rows; a delta is its name, its schema table (XML), and each change's id, type, status,
    /// message, old and new values.
    /// </summary>
    public class Bin2DataStreamer : Component
    {
        public Bin2DataStreamer()
        {
        }

        public Bin2DataStreamer(IContainer aContainer)
        {
            aContainer.Add(this);
        }

        public byte[] WriteTables(DataTable[] aTables)
        {
            return Write(w =>
            {
                w.Write(aTables.Length);
                foreach (DataTable lTable in aTables)
                {
                    w.Write(lTable.TableName);
                    w.Write(lTable.Columns.Count);
                    foreach (DataColumn lColumn in lTable.Columns)
                    {
                        w.Write(lColumn.ColumnName);
                        w.Write(lColumn.DataType.FullName);
                    }
                    w.Write(lTable.Rows.Count);
                    foreach (DataRow lRow in lTable.Rows)
                        foreach (object lValue in lRow.ItemArray)
                            WriteValue(w, lValue);
                }
            });
        }

        public DataTable[] ReadTables(byte[] aData)
        {
            var lReader = new BinaryReader(new MemoryStream(aData));
            var lTables = new DataTable[lReader.ReadInt32()];
            for (int i = 0; i < lTables.Length; i++)
            {
                lTables[i] = new DataTable(lReader.ReadString());
                int lColumns = lReader.ReadInt32();
                for (int c = 0; c < lColumns; c++)
                    lTables[i].Columns.Add(lReader.ReadString(), Type.GetType(lReader.ReadString()));
                for (int r = lReader.ReadInt32(); r > 0; r--)
                {
                    var lValues = new object[lColumns];
                    for (int c = 0; c < lColumns; c++)
                        lValues[c] = ReadValue(lReader) ?? DBNull.Value;
                    lTables[i].Rows.Add(lValues);
                }
            }
            return lTables;
        }

        public byte[] WriteDeltas(Delta[] aDeltas)
        {
            return Write(w =>
            {
                w.Write(aDeltas.Length);
                foreach (Delta lDelta in aDeltas)
                {
                    w.Write(lDelta.Name);
                    w.Write(SchemaXml.ToXml(lDelta.Schema));
                    w.Write(lDelta.Count);
                    foreach (DeltaChange lChange in lDelta)
                    {
                        w.Write(lChange.ChangeID);
                        w.Write((byte)lChange.Type);
                        w.Write((byte)lChange.Status);
                        WriteValue(w, lChange.Message);
                        for (int i = 0; i < lChange.Count; i++)
                        {
                            WriteValue(w, lChange.OldValues[i]);
                            WriteValue(w, lChange.NewValues[i]);
                        }
                    }
                }
            });
        }

        public Delta[] ReadDeltas(byte[] aData)
        {
            var lReader = new BinaryReader(new MemoryStream(aData));
            var lDeltas = new Delta[lReader.ReadInt32()];
            for (int i = 0; i < lDeltas.Length; i++)
            {
                string lName = lReader.ReadString();
                lDeltas[i] = new Delta((SchemaDataTable)SchemaXml.FromXml(lReader.ReadString())) { Name = lName };
                for (int n = lReader.ReadInt32(); n > 0; n--)
                {
                    DeltaChange lChange = lDeltas[i].Add(lReader.ReadInt32());
                    lChange.Type = (ChangeType)lReader.ReadByte();
                    lChange.Status = (ChangeStatus)lReader.ReadByte();
                    lChange.Message = (string)ReadValue(lReader);
                    for (int v = 0; v < lChange.Count; v++)
                    {
                        lChange.OldValues[v] = ReadValue(lReader);
                        lChange.NewValues[v] = ReadValue(lReader);
                    }
                }
            }
            return lDeltas;
        }

        private static byte[] Write(Action<BinaryWriter> aWrite)
        {
            var lStream = new MemoryStream();
            using (var lWriter = new BinaryWriter(lStream))
                aWrite(lWriter);
            return lStream.ToArray();
        }

        // type tags: TypeCode for the plain types, and these for the others
        private const byte cGuid = 100, cBytes = 101, cTimeSpan = 102;

        private static void WriteValue(BinaryWriter aWriter, object aValue)
        {
            if (aValue == null || aValue is DBNull)
                aWriter.Write((byte)TypeCode.Empty);
            else if (aValue is Guid)
            {
                aWriter.Write(cGuid);
                aWriter.Write(((Guid)aValue).ToByteArray());
            }
            else if (aValue is byte[])
            {
                aWriter.Write(cBytes);
                aWriter.Write(((byte[])aValue).Length);
                aWriter.Write((byte[])aValue);
            }
            else if (aValue is TimeSpan)
            {
                aWriter.Write(cTimeSpan);
                aWriter.Write(((TimeSpan)aValue).Ticks);
            }
            else
            {
                TypeCode lCode = Type.GetTypeCode(aValue.GetType());
                aWriter.Write((byte)lCode);
                switch (lCode)
                {
                    case TypeCode.Boolean: aWriter.Write((bool)aValue); break;
                    case TypeCode.Byte: aWriter.Write((byte)aValue); break;
                    case TypeCode.Int16: aWriter.Write((short)aValue); break;
                    case TypeCode.Int32: aWriter.Write((int)aValue); break;
                    case TypeCode.Int64: aWriter.Write((long)aValue); break;
                    case TypeCode.Single: aWriter.Write((float)aValue); break;
                    case TypeCode.Double: aWriter.Write((double)aValue); break;
                    case TypeCode.Decimal: aWriter.Write((decimal)aValue); break;
                    case TypeCode.DateTime: aWriter.Write(((DateTime)aValue).ToBinary()); break;
                    case TypeCode.String: aWriter.Write((string)aValue); break;
                    default: throw new DAException("Values of type {0} cannot be streamed", aValue.GetType());
                }
            }
        }

        private static object ReadValue(BinaryReader aReader)
        {
            byte lCode = aReader.ReadByte();
            switch (lCode)
            {
                case cGuid: return new Guid(aReader.ReadBytes(16));
                case cBytes: return aReader.ReadBytes(aReader.ReadInt32());
                case cTimeSpan: return new TimeSpan(aReader.ReadInt64());
            }
            switch ((TypeCode)lCode)
            {
                case TypeCode.Boolean: return aReader.ReadBoolean();
                case TypeCode.Byte: return aReader.ReadByte();
                case TypeCode.Int16: return aReader.ReadInt16();
                case TypeCode.Int32: return aReader.ReadInt32();
                case TypeCode.Int64: return aReader.ReadInt64();
                case TypeCode.Single: return aReader.ReadSingle();
                case TypeCode.Double: return aReader.ReadDouble();
                case TypeCode.Decimal: return aReader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(aReader.ReadInt64());
                case TypeCode.String: return aReader.ReadString();
            }
            return null;
        }
    }
}
