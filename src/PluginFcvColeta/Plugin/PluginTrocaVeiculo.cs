/*
 * Exports vehicle swaps for one company. It deletes swap rows generated earlier and loads the
 * current swaps, logging them. When any exist, it maps each to a TrocaVeiculosImp row. In one
 * transaction it calls AplicarTrocas over their code range and writes the rows. The DAO is
 * disposed when the run ends, with or without error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PluginFcvColeta.Config;
using PluginFcvColeta.Model;
using PluginFcvColeta.ValueObject;
using TabelasVerticais.API;

namespace PluginFcvColeta.Plugin
{
    public class PluginTrocaVeiculo:BasePlugin
    {
        public override void GerarMacrosExportacao(Int32 codigoEmpresa)
        {
            try
            {
                // Runs outside any transaction and before the load, so old rows are removed even
                // when no swaps are found.
                m_DAO.DeletarDadosTrocasGeradosAnterior(codigoEmpresa);
                var dadosTroca = m_DAO.CarregarTrocasVeiculos(codigoEmpresa);

                Logger.Log("trocas.Count = " + dadosTroca.Count.ToString());
                LogarTrocas("trocas banco = ", dadosTroca);
                if(dadosTroca != null && dadosTroca.Count > 0)
                    ProcessarRegistrosTrocas(dadosTroca);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
            finally
            {
                m_DAO.Dispose();
                Logger.End();
            }
        }

        private void ProcessarRegistrosTrocas(List<RotaTrocaVeiculo> trocas)
        {
            var trocasFCV = new List<TrocaVeiculosImp>();

            // For codes 5, 9 and 7 the range is 5 to 9. The caller only calls here with a
            // non-empty list, so FirstOrDefault yields a swap.
            var codigoInicial = trocas.OrderBy(x => x.Codigo).FirstOrDefault().Codigo;
            var codigoFinal = trocas.OrderBy(x => x.Codigo).LastOrDefault().Codigo;

            Logger.Log("codigoInicial = " + codigoInicial.ToString());
            Logger.Log("codigoFinal = " + codigoFinal.ToString());

            foreach (var troca in trocas)
            {
                trocasFCV.Add(CriarTroca(troca));
            }

            // AplicarTrocas runs before the rows are written, and both share one transaction.
            m_DAO.IniciarTransacao();
            m_DAO.AplicarTrocas(codigoInicial, codigoFinal);
            m_DAO.GravarTrocas(trocasFCV);
            m_DAO.AplicarTransacao();

        }

        private TrocaVeiculosImp CriarTroca(RotaTrocaVeiculo troca)
        {
            try
            {
                // Table is the Portuguese weekday name of Data_Execucao, as in PluginFCV headers.
                var diaSemana = new DiaSemana(troca.Data_Execucao).ToString();
                return new TrocaVeiculosImp()
                {
                    codigolinha = troca.Descricao ?? "",
                    codigotabela = diaSemana,
                    codigojornada = troca.Jornada,
                    dataexecucao = troca.Data_Execucao,
                    codigoveiculo = troca.Identificador,
                    horaprevistainicio = troca.Data_Hora_Inicio,
                    horaprevistatermino = DateTime.MinValue,
                    codigoempresa = troca.Codigo_empresa
                };
            }
            finally
            {
                Logger.End();
            }
        }

        /// <summary>
        /// Returns without logging on an empty list. An empty msg becomes "trocas = ", and it leads
        /// every logged row.
        /// </summary>
        private void LogarTrocas(string msg , List<RotaTrocaVeiculo> trocas)
        {
            if (trocas.Count < 1)
                return ;

            msg = string.IsNullOrEmpty(msg) ? "trocas = " : msg ;
            Logger.Log("Codigo | Descricao | Data_Execucao | Data_Hora_Inicio | Identificador | Chegada_Prevista | Saida_Prevista");
            trocas.ForEach(troca => 
            Logger.Log(string.Format("  {0}  | {1}  | {2}  | {3}  | {4}  | {5}  | {6}  | {7} " 
            ,msg
            ,troca.Codigo
            ,troca.Descricao
            ,troca.Data_Execucao
            ,troca.Data_Hora_Inicio
            ,troca.Identificador
            ,troca.Chegada_Prevista
            ,troca.Saida_Prevista
            ))
            );
        }
    }
}
