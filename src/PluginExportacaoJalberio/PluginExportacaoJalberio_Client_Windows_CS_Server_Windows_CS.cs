/*
 * Exposes a data service named "DataService" through the BranoMex remoting and data-abstract
 * layer. The pieces are a plain holder of three typed row sequences, a server-side service with
 * its activator and invoker, and client-side synchronous and asynchronous proxies. On the server,
 * the ServiceAttribute ties the service name to its invoker and activator classes. The activator
 * creates a DataService, whose constructor wires a binary data streamer and the schema name. On
 * the client, CoDataService.Create wraps a message and channel, or a remote service, in a proxy
 * that addresses calls to "DataService". The classes keep no shared state between them.
 */
namespace PluginExportacaoJalberio {
    using BranoMex.DataAbstract;
    using BranoMex.DataAbstract.Linq;
    using System.Collections.Generic;
    using TabelasVerticais;
    
    /// <summary>
    /// Holds three independent sequences and has no loading logic. Each property stays null until
    /// assigned and returns exactly what was last set, so callers must fill the sequences before
    /// reading them.
    /// </summary>
    public class DataContext {
        private IEnumerable<MacroGravar> f____MacroGravar;
        private IEnumerable<MacrosPendentesAtualizar> f____MacrosPendentesAtualizar;
        private IEnumerable<MacrosPendentesCarregar> f____MacrosPendentesCarregar;
        public DataContext() {
        }
        /// <summary>
        /// Virtual, so a subclass may override how the sequence is obtained or stored instead of
        /// using the backing field.
        /// </summary>
        public virtual IEnumerable<MacroGravar> MacroGravar {
            get {
                return f____MacroGravar;
            }
            set {
                f____MacroGravar = value;
            }
        }
        public virtual IEnumerable<MacrosPendentesAtualizar> MacrosPendentesAtualizar {
            get {
                return f____MacrosPendentesAtualizar;
            }
            set {
                f____MacrosPendentesAtualizar = value;
            }
        }
        public virtual IEnumerable<MacrosPendentesCarregar> MacrosPendentesCarregar {
            get {
                return f____MacrosPendentesCarregar;
            }
            set {
                f____MacrosPendentesCarregar = value;
            }
        }
    }
}
namespace PluginExportacaoJalberio {
    using BranoMex.SDK.Server;
    using BranoMex.DataAbstract.Server;
    using BranoMex.SDK;
    using System.Reflection;
    
    [ObfuscationAttribute(Exclude=true)]
    [InvokerAttribute()]
    public class DataService_Invoker : BranoMex.DataAbstract.Server.DataAbstractService_Invoker {
        public DataService_Invoker() {
        }
    }
}
namespace PluginExportacaoJalberio {
    using System.Reflection;
    using BranoMex.DataAbstract;
    using BranoMex.SDK;
    using BranoMex.DataAbstract.Server;
    using BranoMex.SDK.Server;
    
    [ActivatorAttribute()]
    [ObfuscationAttribute(Exclude=true, ApplyToMembers=false)]
    public class DataService_Activator : BranoMex.DataAbstract.Server.DataAbstractService_Activator {
        public DataService_Activator() {
        }
        /// <summary>
        /// Returns a new DataService on every call, so each instance runs its own
        /// InitializeComponent and owns its own streamer.
        /// </summary>
        public override BranoMex.SDK.IROService CreateInstance() {
            return new DataService();
        }
    }
    
    [BranoMex.SDK.Server.ClassFactories.StandardClassFactoryAttribute()]
    [ServiceAttribute(Name="DataService", InvokerClass=typeof(DataService_Invoker), ActivatorClass=typeof(DataService_Activator))]
    public class DataService : BranoMex.DataAbstract.Server.DataAbstractService, IDataService, BranoMex.DataAbstract.Server.IDataAbstractService, BranoMex.SDK.IROService {
        private BranoMex.DataAbstract.Bin2DataStreamer dataStreamer;
        
        private System.ComponentModel.IContainer components;
        
        public DataService() {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// The container is created first so that the streamer is registered in it and later
        /// released with it by Dispose. The streamer must exist before it is assigned as
        /// ServiceDataStreamer. ServiceSchemaName binds the service to the schema named
        /// "PluginExportacaoJalberio".
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.dataStreamer = new BranoMex.DataAbstract.Bin2DataStreamer(this.components);
            this.AcquireConnection = true;
            this.ServiceDataStreamer = this.dataStreamer;
            this.ServiceSchemaName = "PluginExportacaoJalberio";
        }
        
        /// <summary>
        /// Releases the container, and with it the streamer, only on explicit disposal and only if
        /// InitializeComponent created it. Base disposal runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if ((disposing && (this.components != null))) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
namespace PluginExportacaoJalberio {
    using BranoMex.SDK;
    
    public class DataService_Proxy : BranoMex.DataAbstract.Server.DataAbstractService_Proxy, IDataService, BranoMex.DataAbstract.Server.IDataAbstractService, BranoMex.SDK.IROService {
        public DataService_Proxy(BranoMex.SDK.IMessage aMessage, BranoMex.SDK.IClientChannel aClientChannel) : 
                base(aMessage, aClientChannel) {
        }
        
        public DataService_Proxy(BranoMex.SDK.IMessage aMessage, BranoMex.SDK.IClientChannel aClientChannel, string aOverrideInterfaceName) : 
                base(aMessage, aClientChannel, aOverrideInterfaceName) {
        }
        
        public DataService_Proxy(BranoMex.SDK.IRemoteService aRemoteService) : 
                base(aRemoteService) {
        }
        
        public DataService_Proxy(BranoMex.SDK.IRemoteService aRemoteService, string aOverrideInterfaceName) : 
                base(aRemoteService, aOverrideInterfaceName) {
        }
        
        /// <summary>
        /// Reports "DataService", matching the name in the ServiceAttribute on the server class.
        /// The constructors taking aOverrideInterfaceName hand an alternative name to the base
        /// class instead.
        /// </summary>
        protected override string __GetInterfaceName() {
            return "DataService";
        }
    }
    
    public class CoDataService {
        /// <summary>
        /// Returns the synchronous proxy typed as IDataService, so callers depend only on the
        /// interface. DataService_AsyncProxy has no factory method here and is constructed
        /// directly.
        /// </summary>
        public static IDataService Create(BranoMex.SDK.IMessage aMessage, BranoMex.SDK.IClientChannel aClientChannel) {
            return new DataService_Proxy(aMessage, aClientChannel);
        }
        
        public static IDataService Create(BranoMex.SDK.IRemoteService aRemoteService) {
            return new DataService_Proxy(aRemoteService);
        }
    }
    
    public class DataService_AsyncProxy : BranoMex.DataAbstract.Server.DataAbstractService_AsyncProxy, IDataService_Async, BranoMex.DataAbstract.Server.IDataAbstractService_Async, BranoMex.SDK.IROService_Async, BranoMex.SDK.IROService {
        public DataService_AsyncProxy(BranoMex.SDK.IMessage aMessage, BranoMex.SDK.IClientChannel aClientChannel) : 
                base(aMessage, aClientChannel) {
        }
        
        public DataService_AsyncProxy(BranoMex.SDK.IMessage aMessage, BranoMex.SDK.IClientChannel aClientChannel, string aOverrideInterfaceName) : 
                base(aMessage, aClientChannel, aOverrideInterfaceName) {
        }
        
        public DataService_AsyncProxy(BranoMex.SDK.IRemoteService aRemoteService) : 
                base(aRemoteService) {
        }
        
        public DataService_AsyncProxy(BranoMex.SDK.IRemoteService aRemoteService, string aOverrideInterfaceName) : 
                base(aRemoteService, aOverrideInterfaceName) {
        }
        
        /// <summary>
        /// Uses the same interface name as the synchronous proxy, so both proxies address the same
        /// server service.
        /// </summary>
        protected override string __GetInterfaceName() {
            return "DataService";
        }
    }
}
