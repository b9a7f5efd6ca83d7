using System;
using System.ComponentModel;
using System.Data;
using System.Threading.Tasks;
using BranoMex.DataAbstract.Server;
using BranoMex.SDK;

namespace BranoMex.DataAbstract.Linq {
  /// <summary>
  /// Provides LINQ access to the tables of a remote Data Abstract service, reached through RemoteService.
  /// </summary>
  public class LinqRemoteDataAdapter : LinqDataAdapter {
    /// <summary>
    /// Initializes a new instance of the LinqRemoteDataAdapter class.
    /// </summary>
    public LinqRemoteDataAdapter() : base() {
    }

    /// <summary>
    /// Gets or sets the channel, message and service name the adapter calls.
    /// </summary>
    [Category("Data Access")]
    public IRemoteService RemoteService { get; set; }

    /// <summary>
    /// Hands each answered table to aFillMethod with its index and, per column of the table, its ordinal in the request
    /// (the order of the requested field names; the table's own order for SQL requests).
    /// </summary>
    static void FillTables(TableRequestInfo[] Request, byte[] aData, Action<int, int[], IDataReader> aFillMethod) {
      // The answer holds one table per request, in request order. Request[i] is read for table i,
      // so Request needs at least as many entries as the answer has tables.
      DataTable[] lTables = new Bin2DataStreamer().ReadTables(aData);
      for (int i = 0; i < lTables.Length; i++) {
        // Only a TableRequestInfoV5 carries requested field names. For any other request lNames is
        // null and each column keeps its own position.
        string[] lNames = (Request[i] as TableRequestInfoV5)?.DynamicSelectFieldNames;
        int[] lOffsets = new int[lTables[i].Columns.Count];
        // Names match case-insensitively, so requested {"ID","Name"} and an answer column "name"
        // give ordinal 1. A column not among the names gets -1.
        for (int j = 0; j < lOffsets.Length; j++)
          lOffsets[j] = lNames == null ? j : Array.FindIndex(lNames, n => String.Equals(n, lTables[i].Columns[j].ColumnName, StringComparison.OrdinalIgnoreCase));
        // The reader is disposed as soon as aFillMethod returns, so aFillMethod must read
        // everything it needs before returning.
        using (IDataReader lReader = lTables[i].CreateDataReader())
          aFillMethod(i, lOffsets, lReader);
      }
    }

    internal override void FetchData(TableRequestInfo[] Request, string[] Name, Action<int, int[], IDataReader> aFillMethod) {
      FillTables(Request, new DataAbstractService_Proxy(RemoteService).GetData(Name, Request), aFillMethod);
    }

    internal override IAsyncResult BeginFetchData(TableRequestInfo[] Request, string[] Name, Action<int, int[], IDataReader> aFillMethod, AsyncCallback cb, object state) {
      // GetResult rethrows a failed call's own exception rather than an AggregateException, and
      // FillTables runs only after GetData has finished.
      var lProxy = new DataAbstractService_AsyncProxy(RemoteService);
      return Finish(Task.Factory.FromAsync(lProxy.BeginGetData, lProxy.EndGetData, Name, Request, null)
        .ContinueWith((t, s) => FillTables(Request, t.GetAwaiter().GetResult(), aFillMethod), state), cb);
    }

    /// <summary>
    /// ar is the task BeginFetchData returned, so waiting on it rethrows a failure of the call or
    /// of FillTables.
    /// </summary>
    internal override void EndFetchData(IAsyncResult ar) {
      ((Task)ar).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Calls cb with aTask once aTask is done.
    /// </summary>
    static Task Finish(Task aTask, AsyncCallback cb) {
      // cb receives the task itself as the IAsyncResult, and that is what the End methods expect.
      // Without cb the caller waits on the returned task.
      if (cb != null)
        aTask.ContinueWith(t => cb(t));
      return aTask;
    }

    protected override BranoMex.DataAbstract.Schema.Schema ReadSchema() {
      var lSchema = new BranoMex.DataAbstract.Schema.Schema();
      lSchema.LoadFromXml(new DataAbstractService_Proxy(RemoteService).GetSchema(""));
      return lSchema;
    }

    /// <summary>
    /// Puts the server's answer (Delta[] aDeltas as the server applied them) back into aDeltas.
    /// </summary>
    static void ReadAnswer(Delta[] aDeltas, byte[] aData) {
      Delta[] lAnswer = new Bin2DataStreamer().ReadDeltas(aData);
      // Only as many deltas as both arrays hold are replaced. For example, 3 sent and 2 answered
      // leaves the third delta as it was sent.
      Array.Copy(lAnswer, aDeltas, Math.Min(lAnswer.Length, aDeltas.Length));
    }

    protected override void InternalUpdate(Delta[] aDeltas) {
      ReadAnswer(aDeltas, new DataAbstractService_Proxy(RemoteService).UpdateData(new Bin2DataStreamer().WriteDeltas(aDeltas)));
    }

    protected override IAsyncResult BeginInternalUpdate(Delta[] aDeltas, AsyncCallback aCallback, object aState) {
      var lProxy = new DataAbstractService_AsyncProxy(RemoteService);
      // The deltas are serialized before the call starts, so later changes to aDeltas are not
      // sent. The answer is written back into the same array.
      return Finish(Task.Factory.FromAsync(lProxy.BeginUpdateData, lProxy.EndUpdateData, new Bin2DataStreamer().WriteDeltas(aDeltas), null)
        .ContinueWith((t, s) => ReadAnswer(aDeltas, t.GetAwaiter().GetResult()), aState), aCallback);
    }
  }
}
