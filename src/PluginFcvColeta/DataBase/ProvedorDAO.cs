/*
 * ProvedorDAO is a lazily created single instance that holds one open connection and one
 * transaction, and every insert, update and delete except DeletarDadosTrocasGeradosAnterior runs
 * on them. A caller opens them with IniciarTransacao, runs the Gravar, Aplicar and Deletar steps,
 * then commits with AplicarTransacao. The read methods call SelectSql without the held connection,
 * passing SQL text from Sql_Fb_Pg_PluginFcvColeta. CarregarRota_RotaEntidade folds joined rows
 * into one route object per route, date and vehicle.
 */
using APIExportador.Dapper;
using PluginFcvColeta.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TabelasVerticais.API;

namespace PluginFcvColeta.DataBase
{
    public class ProvedorDAO : RepositoryDapper, IDisposable {
        /// <summary>
        /// Cleared by Dispose, so the next Instancia access builds a fresh object with no
        /// connection.
        /// </summary>
        private static ProvedorDAO s_Instance = null;
        private IDbConnection m_ConexaoFisica;
        /// <summary>
        /// Set by IniciarTransacao and handed to each write. It stays assigned after Commit, so
        /// TransacaoAtiva only tells whether one was ever begun.
        /// </summary>
        private IDbTransaction m_TransacaoFisica;
        public static ProvedorDAO Instancia {
            get {
                if (s_Instance == null)
                    s_Instance = new ProvedorDAO();

                return s_Instance;
            }
        }

        /// <summary>
        /// Each read of this property creates a separate connection, independent of
        /// m_ConexaoFisica.
        /// </summary>
        public override IDbConnection NewConnection {
            get {
                return new DapperConFactory().Con;
            }
        }

        /// <summary>
        /// Private so that instances come only through Instancia.
        /// </summary>
        private ProvedorDAO() { }

        public void ConectarBaseFisica() {
            // Closes any connection from an earlier call first, so repeated calls replace the held
            // connection rather than leave it open.
            DesconectarBaseFisica();

            m_ConexaoFisica = new DapperConFactory().Con;
            m_ConexaoFisica.Open();
        }

        public void DesconectarBaseFisica() {
            // Does nothing when no connection is held.
            if (m_ConexaoFisica != null) {
                m_ConexaoFisica.Close();
                m_ConexaoFisica = null;
            }
        }

        private bool ConexaoAtiva() {
            // A connection that is held but not Open counts as inactive, which makes
            // IniciarTransacao reconnect before beginning.
            return m_ConexaoFisica != null && m_ConexaoFisica.State == ConnectionState.Open;
        }

        public void IniciarTransacao() {
            if (!ConexaoAtiva())
                ConectarBaseFisica();

            // Each call replaces the stored transaction with a new one on the held connection.
            m_TransacaoFisica = m_ConexaoFisica.BeginTransaction();
        }

        private bool TransacaoAtiva() {
            return m_TransacaoFisica != null;
        }

        public void AplicarTransacao() {
            // Without an earlier IniciarTransacao this does nothing.
            if (TransacaoAtiva())
                m_TransacaoFisica.Commit();
        }

        public List<RotaIndustrial> CarregarRotas(int codigoEmpresa)
        {
            // The anonymous object's codigoEmpresa property binds the @codigoEmpresa parameter in
            // the query.
            return SelectSql<RotaIndustrial>(Sql_Fb_Pg_PluginFcvColeta.RotaIndustrial.Sql, new { codigoEmpresa }).ToList();
        }

        public List<RotaIndustrial> CarregarRota_RotaEntidade(int codigoEmpresa) {
            // Keyed by route code, schedule date and vehicle identifier, so one route run twice,
            // or by two vehicles, yields separate objects.
            Dictionary<(int, DateTime?, string), RotaIndustrial> rotaindDict = new Dictionary<(int, DateTime?, string), RotaIndustrial>();
            // Columns before CODIGO_ROTA_ENTIDADE fill RotaIndustrial and the rest, DELTA_INICIO
            // included, fill RotaIndustrialEntidade. For example, route 10 with vehicle A on one
            // date joined to 3 entity rows produces one object holding 3 entities.
            return SelectSql<RotaIndustrial, RotaIndustrialEntidade, RotaIndustrial>(Sql_Fb_Pg_PluginFcvColeta.RotaIndustrial.Sql2, 
                            (rotaind, entidade) => {
                                // The first row for a key becomes the shared object and gets an
                                // empty entity list. Later rows reuse that object.
                                if (!rotaindDict.TryGetValue((rotaind.Codigo, rotaind.Data_Agenda_Execucao, rotaind.Identificador_Veiculo), out RotaIndustrial rota)) {
                                    rota = rotaind;
                                    rota.RotaIndustrialEntidades = new List<RotaIndustrialEntidade>();
                                    rotaindDict.Add((rota.Codigo, rota.Data_Agenda_Execucao, rota.Identificador_Veiculo), rota);
                                }

                                // Rows arrive ordered by route code and SEQUENCIA, so each
                                // object's entities stay in sequence order.
                                rota.RotaIndustrialEntidades.Add(entidade);
                                // Every row returns the shared object, so SelectSql yields it once
                                // per row. Distinct then drops the repeats.
                                return rota;
                            }, new { codigoEmpresa = codigoEmpresa }, splitOn: "codigo_rota_entidade").Distinct().ToList<RotaIndustrial>();
        }


        public List<RotaTrocaVeiculo> CarregarTrocasVeiculos(int codigoEmpresa)
        {
            return SelectSql<RotaTrocaVeiculo>(Sql_Fb_Pg_PluginFcvColeta.RotaTrocaVeiculo.Sql, new { codigoEmpresa }).ToList<RotaTrocaVeiculo>();
        }

        /// <summary>
        /// Sends one insert per item on the held connection and transaction. An empty list does
        /// nothing.
        /// </summary>
        public void GravarLinhas(List<LinhasTabelasImp> fcvsCabecalho) {
            foreach (var fcv in fcvsCabecalho) {
                // The same anonymous object drives MakeSqlInsert and supplies the parameter
                // values, so both see exactly these fields.
                var param = new { fcv.codigo__c, fcv.codigoveiculo, fcv.codigolinha, fcv.codigotabela
                                , fcv.codigojornada, fcv.dataexecucao, fcv.viagens, fcv.tipoveiculo
                                , fcv.descricao, fcv.deltainicio};
                string sql_fc = MakeSqlInsert<LinhasTabelasImp>(param);
                // Requires an open m_ConexaoFisica. The insert becomes permanent only when
                // AplicarTransacao commits.
                ExecutaSql(m_ConexaoFisica, sql_fc, param, m_TransacaoFisica);
            }
        }

        /// <summary>
        /// Sends one insert per terminal, the same way as GravarLinhas.
        /// </summary>
        public void GravarTerminais(List<LinhasTerminaisImp> terminais) {
            foreach (var terminal in terminais) {
                var param = new { terminal.codigolinhas, terminal.codigoterminal, terminal.horaprevistachegada
                                , terminal.horaprevistasaida, terminal.itinerario};
                string sql_fc = MakeSqlInsert<LinhasTerminaisImp>(param);
                ExecutaSql(m_ConexaoFisica, sql_fc, param, m_TransacaoFisica);
            }
        }

        /// <summary>
        /// Sends one insert per swap on the held connection and transaction.
        /// </summary>
        public void GravarTrocas(List<TrocaVeiculosImp> trocasImp) {
            foreach (var troca in trocasImp) {
                var param = new { troca.codigoveiculo, troca.codigolinha, troca.codigotabela
                                , troca.codigojornada, troca.dataexecucao, troca.horaprevistainicio
                                , troca.horaprevistatermino, troca.codigoempresa
                };
                string sql_ltv = MakeSqlInsert<TrocaVeiculosImp>(param);
                ExecutaSql(m_ConexaoFisica, sql_ltv, param, m_TransacaoFisica);
            }
        }

        public void AplicarVinculosProcessados(List<RotaIndustrial> codigosRotasIndustriais) {
            // The log line is written before the empty check, so an empty list is still logged.
            Logger.Log($"Atualizando vínculos: {string.Join(", ", codigosRotasIndustriais)}");

            if (codigosRotasIndustriais.Count == 0) return;

            foreach(var rota in codigosRotasIndustriais)
            {
                // Only rows still at 'F' change, so a repeated call leaves rows already marked
                // untouched.
                string sql_vinculos =
                $@"
                UPDATE 
                ROTA_INDUSTRIAL_VEICULO 
                SET PROCESSADO = 'T'
                WHERE CODIGO_ROTA_INDUSTRIAL = @CODIGO AND 
                DATA_AGENDA_EXECUCAO = @DATA_EXECUCAO AND
                PROCESSADO = 'F' 
                ";

                // A null date becomes DateTime.MinValue. Routes from CarregarRota_RotaEntidade
                // always carry a date, because Sql2 filters out null schedule dates.
                ExecutaSql(m_ConexaoFisica, sql_vinculos, new { Codigo = rota.Codigo, DATA_EXECUCAO = rota.Data_Agenda_Execucao.GetValueOrDefault() }, m_TransacaoFisica);
            }
        }

        /// <summary>
        /// BETWEEN is inclusive: 5 and 9 mark codes 5 through 9. If codigoInicial exceeds
        /// codigoFinal, no row matches.
        /// </summary>
        public void AplicarTrocas(int codigoInicial, int codigoFinal) {
            Logger.Log($"Atualizando trocas range {codigoInicial} - {codigoFinal}");

            string sqlUpdateTrocas = $@"
            UPDATE ROTA_INDUSTRIAL_TROCA_VEICULO
               SET APLICADO = 'T'
            WHERE CODIGO BETWEEN @CODIGO_INICIAL AND @CODIGO_FINAL
            ";

            ExecutaSql(m_ConexaoFisica, sqlUpdateTrocas, 
                new { CODIGO_INICIAL = codigoInicial, 
                      CODIGO_FINAL = codigoFinal  }, m_TransacaoFisica);
        }    
        
        /// <summary>
        /// Both deletes run on the held connection inside the current transaction, in the order
        /// listed.
        /// </summary>
        public void DeletarDadosGeradosAnterior() {
            Logger.Log("DeletarDadosGeradosAnterior");
            string sql_lt = MakeSqlDelete<LinhasTabelasImp>(0);
            string sql_tr = MakeSqlDelete<LinhasTerminaisImp>(0);

            string[] sqls = { sql_lt, sql_tr};
            foreach (var sql in sqls)
                ExecutaSql(m_ConexaoFisica, sql, null, m_TransacaoFisica);
        }
        /// <summary>
        /// Unlike the other writes, this one goes through ExecutaSqlTransaction and is given
        /// neither m_ConexaoFisica nor m_TransacaoFisica.
        /// </summary>
        public void DeletarDadosTrocasGeradosAnterior(int codigoEmpresa)
        {
            Logger.Log("DeletarDadosTrocasGeradosAnterior por empresa");

            string sql_ltv = MakeSqlDelete<TrocaVeiculosImp>(codigoEmpresa);
            Logger.Log("sql_ltv = " + sql_ltv);
            ExecutaSqlTransaction(sql_ltv, null);
           
        }

        /// <summary>
        /// Besides closing and disposing the connection, this clears s_Instance, so the next
        /// Instancia access builds a new object.
        /// </summary>
        public void Dispose() {
            if (m_ConexaoFisica != null) {
                m_ConexaoFisica.Close();
                m_ConexaoFisica.Dispose();
            }
            m_ConexaoFisica = null;
            s_Instance = null;
        }
    }

    /// <summary>
    /// Holds the query text used by ProvedorDAO, grouped in nested static classes.
    /// </summary>
    public class Sql_Fb_Pg_PluginFcvColeta {

        public static class RotaIndustrial {
            public static string Sql {
                get {
                    string SQL = @"
                    SELECT RI.CODIGO, RI.DESCRICAO,RI.IDENTIFICADOR, RI.SEGUNDA, RI.TERCA, RI.QUARTA, RI.QUINTA, 
                           RI.SEXTA, RI.SABADO, RI.DOMINGO, RI.CODIGO_EMPRESA,RI.SAIDA_GARAGEM
                      FROM ROTA_INDUSTRIAL RI
                     WHERE RI.CODIGO_EMPRESA = @codigoEmpresa
                        ";
                    return SQL;
                }
            }

            public static string Sql2 {
                get {
                    // Returns one row per route, entity and pending vehicle schedule: PROCESSADO
                    // 'F', route and entity APAGADO 'F', schedule date present, and entity TIPO in
                    // the listed set.
                    string SQL = @"
                        SELECT RI.CODIGO,RIV.DATA_AGENDA_EXECUCAO, RI.DESCRICAO,RI.Identificador, RI.SEGUNDA, RI.TERCA, RI.QUARTA, RI.QUINTA, RI.SEXTA, RI.SABADO, RI.DOMINGO, RI.CODIGO_EMPRESA,RI.SAIDA_GARAGEM, V.IDENTIFICADOR AS IDENTIFICADOR_VEICULO,
                               RIE.CODIGO AS CODIGO_ROTA_ENTIDADE, RIE.CODIGO_ROTA_INDUSTRIAL, RIE.CODIGO_CLIENTE, RIE.CODIGO_REFERENCIA, RIE.CHEGADA_PREVISTA, RIE.SAIDA_PREVISTA, RIE.SEQUENCIA,RIV.DELTATEMPO_INICIO AS DELTA_INICIO
                         FROM ROTA_INDUSTRIAL RI
                         INNER JOIN ROTA_INDUSTRIAL_ENTIDADE RIE ON RI.CODIGO = RIE.CODIGO_ROTA_INDUSTRIAL
                         INNER JOIN ROTA_INDUSTRIAL_VEICULO RIV ON RI.CODIGO = RIV.CODIGO_ROTA_INDUSTRIAL
                         INNER JOIN VEICULOS V ON RIV.CODIGO_VEICULO = V.CODIGO
                         WHERE RI.CODIGO_EMPRESA = @CODIGOEMPRESA
                           AND RIV.PROCESSADO = 'F' 
                           AND RI.APAGADO = 'F'
                           AND RIE.APAGADO = 'F'
                           AND RIV.DATA_AGENDA_EXECUCAO IS NOT NULL
                           AND RIE.TIPO IN ('I', 'A', 'C', 'F')
                         ORDER BY RI.CODIGO, RIE.SEQUENCIA
                        ";
                    return SQL;
                }
            }
        }

        public static class RotaTrocaVeiculo
        {
            public static string Sql
            {
                get
                {
                    // Selects vehicle swaps with APLICADO 'F' whose schedule date matches the swap
                    // date. DATA_HORA_INICIO is the swap date text followed by the first undeleted
                    // entity's arrival time, or its departure time when arrival is null, shifted
                    // by DELTATEMPO_INICIO seconds (06:00 plus 300 gives 06:05). The jornada
                    // column comes from the first LINHAS_TABELAS row for that date whose line
                    // identifier equals the route DESCRICAO.
                    string SQL = @"
                     SELECT
                        RI.CODIGO_EMPRESA,
                        RT.CODIGO,
                        RI.CODIGO AS CODIGOROTAINDUSTRIAL,
                        RI.DESCRICAO,
                        RT.DATA_EXECUCAO,
                        RT.DATA_EXECUCAO ||' '|| DATEADD(COALESCE(RIV.DELTATEMPO_INICIO,0) SECOND TO ( SELECT FIRST 1 COALESCE(RE.CHEGADA_PREVISTA, RE.SAIDA_PREVISTA) FROM ROTA_INDUSTRIAL_ENTIDADE RE WHERE RE.APAGADO = 'F' AND RE.CODIGO_ROTA_INDUSTRIAL = RI.CODIGO ORDER BY RE.SEQUENCIA )) AS DATA_HORA_INICIO,  V.IDENTIFICADOR,
                        (SELECT FIRST 1 LT.identificador_jornada FROM LINHAS_TABELAS LT WHERE LT.data_execucao = rt.data_execucao and lt.identificador_linha = ri.DESCRICAO) as jornada
                    FROM ROTA_INDUSTRIAL RI
                        INNER JOIN ROTA_INDUSTRIAL_TROCA_VEICULO RT ON RI.CODIGO = RT.CODIGO_ROTA_INDUSTRIAL
                        INNER JOIN VEICULOS V ON V.CODIGO = RT.CODIGO_VEICULO
                        INNER JOIN ROTA_INDUSTRIAL_VEICULO RIV ON RIV.CODIGO_ROTA_INDUSTRIAL = RI.CODIGO
                    WHERE RI.CODIGO_EMPRESA = @CODIGOEMPRESA AND RT.APLICADO = 'F'  AND CAST(RIV.DATA_AGENDA_EXECUCAO AS DATE) = RT.DATA_EXECUCAO";
                    return SQL;
                }
            }
        }


    }
}
