/*
 * Row of the "trocaveiculoimp" table built by PluginTrocaVeiculo.CriarTroca. codigo is not set
 * there and stays 0.
 */
using System;

namespace PluginFcvColeta.Model
{
    [APIExportador.Dapper.TableName(Name = "trocaveiculoimp")]
    public class TrocaVeiculosImp
    {
        public Int32 codigo { get; set; }
        public String codigoveiculo { get; set; }
        public String codigolinha { get; set; }
        public String codigotabela { get; set; }
        public String codigojornada { get; set; }
        public DateTime? dataexecucao { get; set; }
        public DateTime? horaprevistainicio { get; set; }
        /// <summary>
        /// CriarTroca always writes DateTime.MinValue here.
        /// </summary>
        public DateTime? horaprevistatermino { get; set; }
        public int codigoempresa{get;set;}

    }
}
