/*
 * Builds route timetable rows for the company's industrial routes. It loads routes with their
 * stops, fills a missing arrival or departure from the other, and drops routes with a stop lacking
 * both. It then shifts times by each stop's delta. Next it makes one header per route and one
 * terminal row per stop, with absolute date-times and itineraries. Inside one DAO transaction it
 * deletes earlier generated data, applies the route links and writes headers then terminals.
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
    public class PluginFCV : BasePlugin
    {
        public override void GerarMacrosExportacao(Int32 codigoEmpresa)
        {
            Logger.Start(this, "GerarMacrosExportacao");
            try
            {
                // Only the date part is used, as the day onto which every stop time is added.
                var date = Configuracao.DataExecucao.HasValue ? Configuracao.DataExecucao.Value : DateTime.Now;

                Logger.Log("Configuracao.DataExecucao.GetValueOrDefault = " + Configuracao.DataExecucao.GetValueOrDefault().ToString());
                Logger.Log("date = " + date.ToString());

                var rotas = m_DAO.CarregarRota_RotaEntidade(Configuracao.CodigoEmpresa);

                Logger.Log("rotas.Count = " + rotas.Count.ToString());
                Logger.Log("filtrada - rotas.Count = " + rotas.Count.ToString());

                // The order matters. Copying first keeps stops that have one time. Removing before
                // the delta shift matters because the shift reads null as zero. A stop with no
                // times would become midnight plus delta and escape removal.
                CorrigirEntradasSaidasNulas(rotas);
                RemoverRotasSemChegSaida(rotas);
                CorrigirDeltaHorarios(rotas);
                var linhas = new List<LinhasTabelasImp>();
                var linhasTerminais = new List<LinhasTerminaisImp>();

                foreach (var rota in rotas)
                {
                    // Built per route, so the previous-departure check never reaches across
                    // routes.
                    var terminList = new List<LinhasTerminaisImp>();
                    var linha = CriarCabecalho(rota, date);
                    // Stops are visited in list order. The midnight roll-over in CriarTerminal
                    // compares each stop with the one visited before it.
                    foreach (var entidade in rota.RotaIndustrialEntidades)
                    {
                        DateTime? terminalAnteriorDTSaida = null;

                        if (terminList.Count > 0)
                            terminalAnteriorDTSaida = terminList.Last().horaprevistasaida;

                        var term = CriarTerminal(linha.codigo__c, entidade, date, terminalAnteriorDTSaida);

                        terminList.Add(term);
                    }

                    // Links each terminal to the next one. For stops A, B, C this gives "A > B"
                    // and "B > C", and C gets no itinerary.
                    for (int i = 0; i < terminList.Count; i++)
                    {
                        if (i < (terminList.Count - 1))
                            MontarItinerarioTerm(terminList[i], terminList[i + 1]);
                    }

                    linhas.Add(linha);
                    linhasTerminais.AddRange(terminList);
                }

                // The delete and writes run only after every route has been built. An exception on
                // the way is logged and rethrown, so AplicarTransacao is not reached.
                m_DAO.IniciarTransacao();
                m_DAO.DeletarDadosGeradosAnterior();
                m_DAO.AplicarVinculosProcessados(rotas);
                m_DAO.GravarLinhas(linhas);
                m_DAO.GravarTerminais(linhasTerminais);
                m_DAO.AplicarTransacao();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
            finally
            {
                // The DAO is disposed on success and on failure alike.
                m_DAO.Dispose();
                Logger.End();
            }

        }
        /// <summary>
        /// First logs every stop that has neither time. Then it removes each route holding such a
        /// stop, so one bad stop out of five drops the whole route.
        /// </summary>
        private void RemoverRotasSemChegSaida(List<RotaIndustrial> rotas)
        {
            rotas.ForEach(x => x.RotaIndustrialEntidades.ForEach(y =>
            {
                if (!y.Chegada_Prevista.HasValue && !y.Saida_Prevista.HasValue)
                {
                    Logger.Log(string.Format("Entidade sem Chegada_Prevista e sem Chegada_Prevista - Entidade.codigo =  {0}", y.Codigo_Rota_Entidade));
                }
            }));

            rotas.RemoveAll(x => x.RotaIndustrialEntidades.Any(y => !y.Chegada_Prevista.HasValue && !y.Saida_Prevista.HasValue));
        }
        private void MontarItinerarioTerm(LinhasTerminaisImp termIni, LinhasTerminaisImp termFim)
        {
            termIni.itinerario = termIni.codigoterminal + " > " + termFim.codigoterminal;
        }
        /// <summary>
        /// Treats null and TimeSpan.MinValue as missing. Chegada null with Saida 08:30 gives 08:30
        /// for both. When both are missing, both stay null.
        /// </summary>
        private void CorrigirEntradasSaidasNulas(List<RotaIndustrial> rotas)
        {
            rotas.ForEach(x =>
            {
                x.RotaIndustrialEntidades.ForEach(y =>
                {
                    if (y.Chegada_Prevista == null || y.Chegada_Prevista == TimeSpan.MinValue)
                    {
                        Logger.Log(string.Format("Entidade sem Chegada_Prevista - Entidade.codigo =  {0} - Entidade Chegada_Prevista = {1} ", y.Codigo_Rota_Entidade, y.Chegada_Prevista.GetValueOrDefault()));
                        y.Chegada_Prevista = y.Saida_Prevista;
                    }
                    if (y.Saida_Prevista == null || y.Saida_Prevista == TimeSpan.MinValue)
                    {
                        Logger.Log(string.Format("Entidade sem Saida_Prevista - Entidade.codigo =  {0} - Entidades Saida_Prevista = {1} ", y.Codigo_Rota_Entidade, y.Saida_Prevista.GetValueOrDefault()));
                        y.Saida_Prevista = y.Chegada_Prevista;
                    }
                });
            });
        }

        /// <summary>
        /// A null delta counts as 0 and is skipped. A delta of 900 moves 07:45 to 08:00 for both
        /// times. A negative delta moves them earlier.
        /// </summary>
        private void CorrigirDeltaHorarios(List<RotaIndustrial> rotas)
        {
            rotas.ForEach(x =>
            {
                x.RotaIndustrialEntidades.ForEach(y =>
                {
                    if (y.Delta_Inicio.GetValueOrDefault() != 0)
                    {
                        var tsDeltaInicio = TimeSpan.FromSeconds(y.Delta_Inicio.GetValueOrDefault());
                        Logger.Log(string.Format("Delta Horario  - Entidade Chegada_Prevista = {0} alterado para {1}- Tempo de delta alterado= {2} - Entidade.codigo =  {3}" ,y.Chegada_Prevista.GetValueOrDefault() , y.Chegada_Prevista.GetValueOrDefault().Add(tsDeltaInicio),y.Delta_Inicio,y.Codigo_Rota_Entidade));
                        Logger.Log(string.Format("Delta Horario  - Entidade Saida_Prevista   = {0} alterado para {1}- Tempo de delta alterado= {2} - Entidade.codigo =  {3}" ,y.Saida_Prevista.GetValueOrDefault() , y.Saida_Prevista.GetValueOrDefault().Add(tsDeltaInicio),y.Delta_Inicio,y.Codigo_Rota_Entidade));
                        y.Chegada_Prevista = y.Chegada_Prevista.GetValueOrDefault().Add(tsDeltaInicio);
                        y.Saida_Prevista = y.Saida_Prevista.GetValueOrDefault().Add(tsDeltaInicio);
                    }
                });
            });
        }

        /// <summary>
        /// Needs at least one stop. First() throws on an empty list, and the caller's catch ends
        /// the run. Jornada takes the arrival of the lowest Sequencia and the departure of the
        /// highest. Both hold values once the earlier passes ran.
        /// </summary>
        private LinhasTabelasImp CriarCabecalho(RotaIndustrial rota, DateTime date)
        {
            Logger.Log("CriarCabecalho(" + rota.Codigo.ToString() + ")");

            var linha = new LinhasTabelasImp();

            var id = Guid.NewGuid().ToString();
            var codigoLinha = rota.Identificador ?? "";
            // The weekday comes from the route's own agenda date, not from the date parameter.
            var tabela = new DiaSemana(rota.Data_Agenda_Execucao.GetValueOrDefault()).ToString();
            var jornada = new Jornada(rota.RotaIndustrialEntidades.OrderBy(x => x.Sequencia).First().Chegada_Prevista.Value, rota.RotaIndustrialEntidades.OrderBy(x => x.Sequencia).Last().Saida_Prevista.Value).ToString();

            Logger.Log(string.Format("Gerando FCV {0}/{1}/{2} para o veículo {3} - {4}", codigoLinha, tabela, jornada, rota.Identificador_Veiculo, rota.Data_Agenda_Execucao.GetValueOrDefault()));

            linha.avulso = "F";
            linha.codigo__c = id;
            linha.codigolinha = codigoLinha;
            linha.codigotabela = tabela;
            linha.codigojornada = jornada;
            linha.codigoveiculo = rota.Identificador_Veiculo;
            linha.dataexecucao = rota.Data_Agenda_Execucao.GetValueOrDefault();
            linha.descricao = rota.Descricao;
            linha.tipoveiculo = "Lixo";
            linha.viagens = 1;
            // Uses the first stop in list order, not by Sequencia.
            linha.deltainicio = rota.RotaIndustrialEntidades.Select(x => x.Delta_Inicio.GetValueOrDefault()).FirstOrDefault().ToString();

            return linha;
        }

        private readonly string CLIENTE = "CLI_";
        private readonly string REFERENCIA = "REF_";
        /// <summary>
        /// Places the stop's times on the execution day and moves them forward one day as needed.
        /// Say the previous departure is day D 23:40, the arrival 00:10 and the departure 00:20. D
        /// 00:10 is before D 23:40, so the arrival becomes D+1 00:10. D 00:20 is then before that,
        /// so the departure becomes D+1 00:20.
        /// </summary>
        private LinhasTerminaisImp CriarTerminal(string identificadorIntegracao, RotaIndustrialEntidade entidade, DateTime date, DateTime? saidaTerminalAnterior)
        {
            var idTerm = IdTerminal(entidade);

            Logger.Log("CriarTerminal(" + identificadorIntegracao + ", " + idTerm + ", " + entidade.Chegada_Prevista .ToString()+ ")");

            var terminal = new LinhasTerminaisImp();

            // .Value is reached only for stops that kept at least one time, and
            // CorrigirEntradasSaidasNulas copied it into both.
            var chegada = date.Date.Add(entidade.Chegada_Prevista.Value);
            if (saidaTerminalAnterior.HasValue && chegada < saidaTerminalAnterior.Value)
                chegada = chegada.AddDays(1);

            var saida = date.Date.Add(entidade.Saida_Prevista.Value);
            if (saida < chegada)
                saida = saida.AddDays(1);

            terminal.codigolinhas = identificadorIntegracao;
            terminal.codigoterminal = idTerm;
            terminal.horaprevistachegada = chegada;
            terminal.horaprevistasaida = saida;

            return terminal;
        }

        /// <summary>
        /// Codigo_Cliente 37 gives "CLI_37". A null or zero client with reference 12 gives
        /// "REF_12". A null reference gives just "REF_".
        /// </summary>
        private string IdTerminal(RotaIndustrialEntidade entidade)
        {
            return entidade.Codigo_Cliente.GetValueOrDefault() > 0 ? CLIENTE + entidade.Codigo_Cliente.ToString() : REFERENCIA + entidade.Codigo_Referencia.ToString();
        }

        /// <summary>
        /// Keeps routes whose flag for the date's weekday is exactly "T". Sunday falls to the
        /// default case.
        /// </summary>
        private List<RotaIndustrial> FiltrarRotasDiaSemana(List<RotaIndustrial> rotas, DateTime date)
        {
            Predicate<RotaIndustrial> predicate = null;

            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    predicate = x => x.Segunda == "T";
                    break;
                case DayOfWeek.Tuesday:
                    predicate = x => x.Terca == "T";
                    break;
                case DayOfWeek.Wednesday:
                    predicate = x => x.Quarta == "T";
                    break;
                case DayOfWeek.Thursday:
                    predicate = x => x.Quinta == "T";
                    break;
                case DayOfWeek.Friday:
                    predicate = x => x.Sexta == "T";
                    break;
                case DayOfWeek.Saturday:
                    predicate = x => x.Sabado == "T";
                    break;
                default:
                    predicate = x => x.Domingo == "T";
                    break;
            }

            return rotas.FindAll(predicate);
        }
    }
}
