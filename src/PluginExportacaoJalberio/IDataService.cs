namespace PluginExportacaoJalberio {
    using BranoMex.DataAbstract.Server;
    
    // The DataService's interfaces: the Data Abstract service's calls, sync and async.
    public interface IDataService : IDataAbstractService {
    }
    
    /// <summary>
    /// Async counterpart of IDataService; it adds no calls of its own.
    /// </summary>
    public interface IDataService_Async : IDataAbstractService_Async {
    }
}
