/*
 * Reads the company code and execution date from the shared plugin session. It falls back to 2 and
 * null when a key is missing or holds a value of another type.
 */
using System;
using TabelasVerticais.API;

namespace PluginFcvColeta.Config {

    public class Configuracao
    {
        public static int CodigoEmpresa {
            get {
                // A boxed long or a string stored under this key also yields 2.
                if (PluginSharedMemory.Session.TryGetValue("CodigoEmpresa", out object codigoEmpresaObject)
                        && codigoEmpresaObject is int)
                    return (int)codigoEmpresaObject;
                else
                    return 2;
            }
        }

        public static DateTime? DataExecucao {
            get {
                if (PluginSharedMemory.Session.TryGetValue("DataExecucao", out object dataExecucaoObject)
                        && dataExecucaoObject is DateTime)
                    return (DateTime)dataExecucaoObject;
                else
                    return null;
            }
        }
    }
}
