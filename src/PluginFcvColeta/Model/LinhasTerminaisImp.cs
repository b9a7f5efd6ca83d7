/*
 * Row of the "linhasterminaisimp" table. PluginFCV writes one per stop of a route.
 */
using APIExportador.Dapper;
using System;

namespace PluginFcvColeta.Model
{
    [TableName(Name = "linhasterminaisimp")]
    public class LinhasTerminaisImp
    {
        public Int32? codigo { get; set; }
        public String codigolinhas { get; set; }
        public String codigoterminal { get; set; }
        public DateTime? horaprevistachegada { get; set; }
        public DateTime? horaprevistasaida { get; set; }
        /// <summary>
        /// Holds "this stop &gt; next stop". The last stop of a route keeps null.
        /// </summary>
        public String itinerario { get; set; }
    }
}
