// Stand-in for the remoting SDK under the Data Abstract framework: messages, channels, proxies, invokers and activators.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using BranoMex.SDK.Server;

namespace BranoMex.SDK
{
    public interface IROService
    {
    }

    public interface IROService_Async
    {
    }

    public enum ParameterDirection { In, Out, InOut, Result }

    /// <summary>One call: the client, the service's interface, the method and its arguments, and the answer.</summary>
    public interface IMessage : ICloneable
    {
        Guid ClientID { get; set; }
        string InterfaceName { get; set; }
        string MethodName { get; set; }
        object[] Parameters { get; set; }
        object Result { get; set; }
    }

    /// <summary>The message; in process its values pass as they are. A new message has a new client id.</summary>
    public class BinMessage : IMessage
    {
        public Guid ClientID { get; set; } = Guid.NewGuid();
        public string InterfaceName { get; set; }
        public string MethodName { get; set; }
        public object[] Parameters { get; set; }
        public object Result { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public interface IClientChannel
    {
        /// <summary>Runs the call that aMessage holds and puts the answer into aMessage.Result.</summary>
        void Dispatch(IMessage aMessage);
    }

    /// <summary>
    /// A channel to services in this process: it finds the service class by its [Service(Name=...)] in the loaded
    /// assemblies, creates one instance per call through its activator and calls it through its invoker.
    /// </summary>
    public class InProcessClientChannel : IClientChannel
    {
        private static Dictionary<string, Type> fServices = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public void Dispatch(IMessage aMessage)
        {
            ServiceAttribute lService = FindService(aMessage.InterfaceName).GetCustomAttribute<ServiceAttribute>();
            var lActivator = (IServiceActivator)Activator.CreateInstance(lService.ActivatorClass);
            var lInvoker = (Invoker)Activator.CreateInstance(lService.InvokerClass);
            IROService lInstance = lActivator.CreateInstance();
            try
            {
                lInvoker.Invoke(lInstance, aMessage);
            }
            finally
            {
                (lInstance as IDisposable)?.Dispose();
            }
        }

        private static Type FindService(string aName)
        {
            lock (fServices)
            {
                Type lResult;
                if (fServices.TryGetValue(aName, out lResult))
                    return lResult;
                foreach (Assembly lAssembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] lTypes;
                    try
                    {
                        lTypes = lAssembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        lTypes = e.Types;
                    }
                    foreach (Type lType in lTypes)
                    {
                        ServiceAttribute lAttribute = lType == null ? null : lType.GetCustomAttribute<ServiceAttribute>();
                        if (lAttribute != null && String.Equals(lAttribute.Name, aName, StringComparison.OrdinalIgnoreCase))
                            return fServices[aName] = lType;
                    }
                }
            }
            throw new InvalidOperationException("No service named '" + aName + "' is in the loaded assemblies.");
        }
    }

    public interface IRemoteService
    {
        IClientChannel Channel { get; }
        IMessage Message { get; }
        string ServiceName { get; }
    }

    /// <summary>The channel, the message and the name of the service that proxies call.</summary>
    public class RemoteService : IRemoteService
    {
        public RemoteService(IMessage aMessage, IClientChannel aClientChannel, string aServiceName)
        {
            Message = aMessage;
            Channel = aClientChannel;
            ServiceName = aServiceName;
        }

        public IClientChannel Channel { get; }
        public IMessage Message { get; }
        public string ServiceName { get; }
    }

    /// <summary>Runs a call on a Task, which is the call's IAsyncResult (AsyncState = aState).</summary>
    internal static class AsyncCall
    {
        public static IAsyncResult Begin(Func<object> aCall, AsyncCallback aCallback, object aState)
        {
            Task<object> lTask = Task.Factory.StartNew(a => aCall(), aState);
            if (aCallback != null)
                lTask.ContinueWith(a => aCallback(a));
            return lTask;
        }

        public static object End(IAsyncResult aResult)
        {
            return ((Task<object>)aResult).GetAwaiter().GetResult();
        }
    }

    /// <summary>The base of the proxies: each call goes through the channel in a copy of the message.</summary>
    public abstract class Proxy
    {
        private IMessage fMessage;
        private IClientChannel fChannel;
        private string fInterfaceName;

        protected Proxy(IMessage aMessage, IClientChannel aClientChannel, string aOverrideInterfaceName)
        {
            fMessage = aMessage;
            fChannel = aClientChannel;
            fInterfaceName = aOverrideInterfaceName;
        }

        protected Proxy(IRemoteService aRemoteService, string aOverrideInterfaceName)
            : this(aRemoteService.Message, aRemoteService.Channel, aOverrideInterfaceName ?? aRemoteService.ServiceName)
        {
        }

        protected abstract string __GetInterfaceName();

        protected object __Call(string aMethodName, params object[] aParameters)
        {
            var lMessage = (IMessage)fMessage.Clone();
            lMessage.InterfaceName = String.IsNullOrEmpty(fInterfaceName) ? __GetInterfaceName() : fInterfaceName;
            lMessage.MethodName = aMethodName;
            lMessage.Parameters = aParameters;
            fChannel.Dispatch(lMessage);
            return lMessage.Result;
        }

        protected IAsyncResult __BeginCall(string aMethodName, object[] aParameters, AsyncCallback aCallback, object aState)
        {
            return AsyncCall.Begin(() => __Call(aMethodName, aParameters), aCallback, aState);
        }

        protected static object __EndCall(IAsyncResult aResult)
        {
            return AsyncCall.End(aResult);
        }
    }
}

namespace BranoMex.SDK.Server
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public Type InvokerClass { get; set; }
        public Type ActivatorClass { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InvokerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivatorAttribute : Attribute
    {
    }

    public interface IServiceActivator
    {
        IROService CreateInstance();
    }

    /// <summary>A service; ClientID is the calling client's, set by the invoker.</summary>
    public class Service : Component, IROService
    {
        public Guid ClientID { get; set; }
    }

    /// <summary>Calls on a service the method of aInterface that a message names.</summary>
    public class Invoker
    {
        private Type fInterface;

        protected Invoker(Type aInterface)
        {
            fInterface = aInterface;
        }

        public void Invoke(IROService aService, IMessage aMessage)
        {
            MethodInfo lMethod = fInterface.GetMethod(aMessage.MethodName);
            if (lMethod == null)
                throw new InvalidOperationException("No method '" + aMessage.MethodName + "' in " + fInterface.Name + ".");
            var lService = aService as Service;
            if (lService != null)
                lService.ClientID = aMessage.ClientID;
            try
            {
                aMessage.Result = lMethod.Invoke(aService, aMessage.Parameters);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}

namespace BranoMex.SDK.Server.ClassFactories
{
    /// <summary>One service instance per call (what the in-process channel does).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StandardClassFactoryAttribute : Attribute
    {
    }
}
