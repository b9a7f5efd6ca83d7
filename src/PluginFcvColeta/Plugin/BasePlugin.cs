/*
 * Base for the export plugins. Iniciar fetches the shared ProvedorDAO and the company code from
 * the plugin session. Subclasses use m_DAO in GerarMacrosExportacao, so Iniciar must run first.
 */
using System;
using PluginFcvColeta.DataBase;
using TabelasVerticais.API;

namespace PluginFcvColeta.Plugin
{
    public abstract class BasePlugin : IPluginExportacao, IDisposable
    {
        protected ProvedorDAO m_DAO;
        protected int m_CodigoEmpresa;

        public abstract void GerarMacrosExportacao(Int32 codigoEmpresa);

        /// <summary>
        /// Returns false instead of throwing. That happens when reading the session entry or
        /// casting it to int fails, and the error is logged.
        /// </summary>
        public virtual bool Iniciar()
        {
            Logger.Start(this, "Iniciar");
            try
            {
                m_DAO = ProvedorDAO.Instancia;
                m_CodigoEmpresa = (int)PluginSharedMemory.Session["CodigoEmpresa"];
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
            finally
            {
                Logger.End();
            }
        }

        /// <summary>
        /// Does nothing here. Subclasses dispose m_DAO at the end of each export themselves.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
