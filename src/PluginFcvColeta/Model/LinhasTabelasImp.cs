/*
 * Row of the "linhastabelaimp" table, named by the TableName attribute. PluginFCV.CriarCabecalho
 * builds one per route, and PluginFCV writes them with GravarLinhas.
 */
using APIExportador.Dapper;
using System;

namespace PluginFcvColeta.Model
{
    [TableName(Name = "linhastabelaimp")]
    public class LinhasTabelasImp
    {
        public Int32? codigo { get; set; }
        /// <summary>
        /// Holds a new GUID string per route. LinhasTerminaisImp.codigolinhas copies it, which ties
        /// each stop row to this header.
        /// </summary>
        public String codigo__c { get; set; }
        public String codigoveiculo { get; set; }
        public String codigolinha { get; set; }
        public String codigotabela { get; set; }
        public String codigojornada { get; set; }
        public DateTime? dataexecucao { get; set; }
        public Single? viagens { get; set; }
        public String tipoveiculo { get; set; }
        public String descricao { get; set; }
        public String avulso { get; set; }
        public String servicoorigem { get; set; }
        public String operacao { get; set; }
        public String fcvinterna { get; set; }
        /// <summary>
        /// Holds the first stop's Delta_Inicio in seconds as text, with "0" when it is null.
        /// </summary>
        public String deltainicio { get; set; }
    }
}
