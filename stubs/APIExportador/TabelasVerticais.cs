// Stand-in for the exporter host's API (TabelasVerticais.API): the plug-in contract, the shared session and the log.
using System;
using System.Collections.Generic;

namespace TabelasVerticais.API
{
    public interface IPluginExportacao
    {
        bool Iniciar();
        void GerarMacrosExportacao(Int32 codigoEmpresa);
    }

    public static class PluginSharedMemory
    {
        public static Dictionary<string, object> Session { get; } = new Dictionary<string, object>();
    }

    public static class Logger
    {
        private static readonly Stack<string> fScopes = new Stack<string>();

        public static void Start(object aOwner, string aName)
        {
            fScopes.Push(aOwner.GetType().Name + "." + aName);
            Log("start");
        }

        public static void Log(string aMessage)
        {
            Console.WriteLine((fScopes.Count > 0 ? fScopes.Peek() + ": " : "") + aMessage);
        }

        public static void Error(Exception aException)
        {
            Log("ERROR " + aException);
        }

        // harmless without a Start: the plug-ins call it so
        public static void End()
        {
            if (fScopes.Count > 0)
            {
                Log("end");
                fScopes.Pop();
            }
        }
    }
}
