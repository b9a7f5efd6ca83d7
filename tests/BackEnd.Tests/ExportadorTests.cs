/*
 * Tests the export plugins PluginFCV and PluginTrocaVeiculo, and the exporter's SQL, by writing
 * rows, running the code and reading the tables it wrote. The constructor empties the output and
 * route tables, adds vehicle 1 ('V-100') and puts company 7 and the Monday run date into
 * PluginSharedMemory.Session. Rota adds a route with one schedule and its entities. GerarFcv runs
 * the FCV plugin for company 7, and Terminais reads the written terminals in arrival order. The
 * theory picks the database through EXPORTADOR_BANCO, and Dispose clears it. The class belongs to
 * the "Database" collection, which does not run in parallel with the other database test classes.
 */
using System;
using System.Linq;
using APIExportador.Dapper;
using Dapper;
using ExportadorDA.Model;
using PluginFcvColeta.Plugin;
using TabelasVerticais.API;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Database")]
    public class ExportadorTests : IDisposable
    {
        // the columns the exporter's queries are checked by
        class Campos { public int codigo_transportador, codigo_empresa; public string descricao_campo, valor_string, url_servico; }

        /// <summary>
        /// The weekday of this date gives the expected table codes: "Segunda" for it and "Terca"
        /// for the next day.
        /// </summary>
        static readonly DateTime Segunda = new DateTime(2026, 12, 7);

        /// <summary>
        /// Each statement opens its own connection and disposes it when the statement is done.
        /// </summary>
        static void Sql(string aSql, object aParam = null)
        {
            using (var lCon = new DapperConFactory().Con)
                lCon.Execute(aSql, aParam);
        }

        /// <summary>
        /// ToArray materializes the rows before the connection is disposed.
        /// </summary>
        static T[] Query<T>(string aSql)
        {
            using (var lCon = new DapperConFactory().Con)
                return lCon.Query<T>(aSql).ToArray();
        }

        public ExportadorTests()
        {
            // The list runs from the output tables, through the route's swap, schedule and entity
            // tables, to ROTA_INDUSTRIAL and VEICULOS.
            foreach (var lTable in new[] { "LINHASTABELAIMP", "LINHASTERMINAISIMP", "TROCAVEICULOIMP", "ROTA_INDUSTRIAL_TROCA_VEICULO",
                "ROTA_INDUSTRIAL_VEICULO", "ROTA_INDUSTRIAL_ENTIDADE", "ROTA_INDUSTRIAL", "VEICULOS", "LINHAS_TABELAS" })
                Sql("DELETE FROM " + lTable);
            Sql("INSERT INTO VEICULOS (CODIGO, IDENTIFICADOR) VALUES (1, 'V-100')");
            // Session is set again in every constructor, so a test that removes CodigoEmpresa does
            // not affect the tests after it.
            PluginSharedMemory.Session["CodigoEmpresa"] = 7;
            PluginSharedMemory.Session["DataExecucao"] = Segunda;
        }

        // the exporter's database goes back to the default for the tests that follow
        public void Dispose()
        {
            // Setting the variable to null removes it from the process environment.
            Environment.SetEnvironmentVariable("EXPORTADOR_BANCO", null);
        }

        // a route of company 7, scheduled on Monday for vehicle 1, with entities (arrival, departure) in sequence
        static void Rota(int aCodigo, int aDelta, params string[] aEntidades)
        {
            // For route 1 this writes DESCRICAO 'Rota 1' and IDENTIFICADOR 'L1'. The tests expect
            // these as the line's DESCRICAO and CODIGOLINHA.
            Sql("INSERT INTO ROTA_INDUSTRIAL (CODIGO, DESCRICAO, IDENTIFICADOR, CODIGO_EMPRESA, APAGADO) VALUES (@aCodigo, 'Rota ' || @aCodigo, 'L' || @aCodigo, 7, 'F')", new { aCodigo });
            // aDelta is read in seconds by the assertions: 1800 shifts times by 30 minutes and 60
            // by one minute.
            Sql("INSERT INTO ROTA_INDUSTRIAL_VEICULO (CODIGO_ROTA_INDUSTRIAL, CODIGO_VEICULO, DATA_AGENDA_EXECUCAO, DELTATEMPO_INICIO, PROCESSADO) VALUES (@aCodigo, 1, @Segunda, @aDelta, 'F')", new { aCodigo, Segunda, aDelta });
            for (int i = 0; i < aEntidades.Length; i++)
            {
                // Each entity string is "arrival-departure", and an empty side becomes null. For
                // example, "08:00-" gives [08:00, null] and "-" gives [null, null].
                var lHoras = aEntidades[i].Split('-').Select(h => h == "" ? (TimeSpan?)null : TimeSpan.Parse(h)).ToArray();
                // Entity i gets code aCodigo*10+i, sequence i and reference 20+i. Only the first
                // entity has a client (5), which yields the expected itinerary "CLI_5 > REF_21"
                // for a two-entity route.
                Sql("INSERT INTO ROTA_INDUSTRIAL_ENTIDADE (CODIGO, CODIGO_ROTA_INDUSTRIAL, TIPO, CODIGO_CLIENTE, CODIGO_REFERENCIA, CHEGADA_PREVISTA, SAIDA_PREVISTA, SEQUENCIA, APAGADO) VALUES (@Codigo, @aCodigo, 'C', @Cliente, @Referencia, @Chegada, @Saida, @i, 'F')",
                    new { Codigo = aCodigo * 10 + i, aCodigo, Cliente = i == 0 ? 5 : 0, Referencia = 20 + i, Chegada = lHoras[0], Saida = lHoras[1], i });
            }
        }

        static void GerarFcv()
        {
            var lPlugin = new PluginFCV();
            // Iniciar must answer true before GerarMacrosExportacao runs, for the same company 7
            // put into Session.
            Assert.True(lPlugin.Iniciar());
            lPlugin.GerarMacrosExportacao(7);
            lPlugin.Dispose();
        }

        static dynamic[] Terminais()
        {
            // Ordering by arrival puts the earliest entity at index 0.
            return Query<dynamic>("SELECT CODIGOTERMINAL, HORAPREVISTACHEGADA, HORAPREVISTASAIDA, ITINERARIO FROM LINHASTERMINAISIMP ORDER BY HORAPREVISTACHEGADA");
        }

        [Fact]
        public void PluginFcvWritesOneLineARouteAndOneTerminalAnEntityAndMarksTheRoutes()
        {
            // A line already present is expected to be gone afterwards, because Single() below
            // allows only the new line.
            Sql("INSERT INTO LINHASTABELAIMP (CODIGOLINHA) VALUES ('antiga')");
            Rota(1, 0, "08:00-08:10", "09:00-09:05");

            GerarFcv();

            var lLinha = Query<dynamic>("SELECT CODIGO__C, CODIGOLINHA, CODIGOTABELA, CODIGOJORNADA, CODIGOVEICULO, DESCRICAO FROM LINHASTABELAIMP").Single();
            // The expected CODIGOJORNADA spans from the first arrival (08:00) to the last
            // departure (09:05).
            Assert.Equal(new object[] { "L1", "Segunda", "08:00 - 09:05", "V-100", "Rota 1" },
                new object[] { lLinha.CODIGOLINHA, lLinha.CODIGOTABELA, lLinha.CODIGOJORNADA, lLinha.CODIGOVEICULO, lLinha.DESCRICAO });
            var lTerminais = Query<dynamic>("SELECT CODIGOLINHAS, CODIGOTERMINAL, HORAPREVISTACHEGADA, HORAPREVISTASAIDA, ITINERARIO FROM LINHASTERMINAISIMP ORDER BY HORAPREVISTACHEGADA");
            Assert.Equal(2, lTerminais.Length);
            Assert.All(lTerminais, t => Assert.Equal(lLinha.CODIGO__C, t.CODIGOLINHAS));
            Assert.Equal("CLI_5 > REF_21", lTerminais[0].ITINERARIO);
            // Entity times are expected to be combined with the schedule date.
            Assert.Equal(Segunda.AddHours(8), lTerminais[0].HORAPREVISTACHEGADA);
            Assert.Equal(Segunda.AddHours(9).AddMinutes(5), lTerminais[1].HORAPREVISTASAIDA);
            // The schedule is expected to be marked processed.
            Assert.Equal("T", Query<string>("SELECT PROCESSADO FROM ROTA_INDUSTRIAL_VEICULO").Single());
        }

        [Fact]
        public void PluginFcvCompletesAMissingTimeAndLeavesOutARouteWithAnEntityWithoutTimes()
        {
            // Each entity has only one time, and the expected result copies it into the missing
            // side: 08:00/08:00 and 09:00/09:00.
            Rota(1, 0, "08:00-", "-09:00");
            // Route 2 has an entity with neither time, so no line is expected for it: only L1
            // appears.
            Rota(2, 0, "10:00-10:10", "-");

            GerarFcv();

            Assert.Equal("L1", Query<string>("SELECT CODIGOLINHA FROM LINHASTABELAIMP").Single());
            var lTerminais = Terminais();
            Assert.Equal(new DateTime?[] { Segunda.AddHours(8), Segunda.AddHours(8) }, new DateTime?[] { lTerminais[0].HORAPREVISTACHEGADA, lTerminais[0].HORAPREVISTASAIDA });
            Assert.Equal(new DateTime?[] { Segunda.AddHours(9), Segunda.AddHours(9) }, new DateTime?[] { lTerminais[1].HORAPREVISTACHEGADA, lTerminais[1].HORAPREVISTASAIDA });
        }

        [Fact]
        public void PluginFcvShiftsBothTimesByTheDeltaAndMovesATimePastMidnightToTheNextDay()
        {
            // With 30 minutes added, 23:00 becomes 23:30 and 23:20 becomes 23:50. 00:10 and 00:20
            // become 00:40 and 00:50, and since they fall before the first entity's times they are
            // expected on the next day.
            Rota(1, 1800, "23:00-23:20", "00:10-00:20");

            GerarFcv();

            var lTerminais = Terminais();
            Assert.Equal(Segunda.AddHours(23).AddMinutes(30), lTerminais[0].HORAPREVISTACHEGADA);
            Assert.Equal(Segunda.AddHours(23).AddMinutes(50), lTerminais[0].HORAPREVISTASAIDA);
            Assert.Equal(Segunda.AddDays(1).AddMinutes(40), lTerminais[1].HORAPREVISTACHEGADA);
            Assert.Equal(Segunda.AddDays(1).AddMinutes(50), lTerminais[1].HORAPREVISTASAIDA);
            // The delta is expected to be stored on the line as the text "1800".
            Assert.Equal("1800", Query<string>("SELECT DELTAINICIO FROM LINHASTABELAIMP").Single());
        }

        [Fact]
        public void PluginFcvWritesALineForEachScheduleOfARouteAndMarksThemAll()
        {
            Rota(1, 0, "08:00-08:10", "09:00-09:05");
            // A second schedule of the same route, one day later.
            Sql("INSERT INTO ROTA_INDUSTRIAL_VEICULO (CODIGO_ROTA_INDUSTRIAL, CODIGO_VEICULO, DATA_AGENDA_EXECUCAO, DELTATEMPO_INICIO, PROCESSADO) VALUES (1, 1, @Terca, 0, 'F')", new { Terca = Segunda.AddDays(1) });

            GerarFcv();

            // One line per schedule, in date order, and two terminals for each, four in all.
            Assert.Equal(new[] { "Segunda", "Terca" }, Query<string>("SELECT CODIGOTABELA FROM LINHASTABELAIMP ORDER BY DATAEXECUCAO"));
            Assert.Equal(4, Terminais().Length);
            Assert.Equal(new[] { "T", "T" }, Query<string>("SELECT PROCESSADO FROM ROTA_INDUSTRIAL_VEICULO"));
        }

        [Fact]
        public void PluginFcvFailingToWriteRaisesTheErrorAndKeepsThePreviousLines()
        {
            Sql("INSERT INTO LINHASTABELAIMP (CODIGOLINHA) VALUES ('antiga')");
            Rota(1, 0, "08:00-08:10");
            // An open transaction that has updated the schedule row keeps it locked while the
            // plugin tries to mark it processed.
            using (var lCon = new DapperConFactory().Con)
            {
                // a schedule being edited elsewhere: marking it processed conflicts
                lCon.Open();
                using (var lTransaction = lCon.BeginTransaction())
                {
                    lCon.Execute("UPDATE ROTA_INDUSTRIAL_VEICULO SET DELTATEMPO_INICIO = 0", null, lTransaction);
                    // The transaction is disposed without a commit, which rolls back its update.
                    Assert.ThrowsAny<Exception>(() => GerarFcv());
                }
            }

            // After the failure, the earlier line is still there and no terminals were written, so
            // none of the plugin's writes are expected to remain.
            Assert.Equal("antiga", Query<string>("SELECT CODIGOLINHA FROM LINHASTABELAIMP").Single());
            Assert.Empty(Terminais());
        }

        [Fact]
        public void IniciarAnswersFalseWithoutCodigoEmpresa()
        {
            // The next test's constructor puts the value back.
            PluginSharedMemory.Session.Remove("CodigoEmpresa");
            Assert.False(new PluginTrocaVeiculo().Iniciar());
        }

        [Fact]
        public void PluginTrocaVeiculoWritesTheCompanysSwapsAndMarksThemApplied()
        {
            // The delta of 60 seconds moves the expected start time from the 08:00 arrival to
            // 08:01.
            Rota(1, 60, "08:00-08:10");
            // A swap for route 1 onto vehicle 1 on Monday, not yet applied.
            Sql("INSERT INTO ROTA_INDUSTRIAL_TROCA_VEICULO (CODIGO, CODIGO_ROTA_INDUSTRIAL, CODIGO_VEICULO, DATA_EXECUCAO, APLICADO) VALUES (3, 1, 1, @Segunda, 'F')", new { Segunda });
            // The jornada 'J1' is expected to be taken from this row, matched by the run date and
            // the line identifier 'Rota 1'.
            Sql("INSERT INTO LINHAS_TABELAS (DATA_EXECUCAO, IDENTIFICADOR_LINHA, IDENTIFICADOR_JORNADA) VALUES (@Segunda, 'Rota 1', 'J1')", new { Segunda });
            // Rows of company 7 are expected to be replaced, while the row of company 8 must
            // remain.
            Sql("INSERT INTO TROCAVEICULOIMP (CODIGOLINHA, CODIGOEMPRESA) VALUES ('antiga', 7)");
            Sql("INSERT INTO TROCAVEICULOIMP (CODIGOLINHA, CODIGOEMPRESA) VALUES ('outra', 8)");

            var lPlugin = new PluginTrocaVeiculo();
            Assert.True(lPlugin.Iniciar());
            lPlugin.GerarMacrosExportacao(7);

            // Ordering by company descending puts company 8's row first.
            var lTrocas = Query<dynamic>("SELECT CODIGOLINHA, CODIGOTABELA, CODIGOJORNADA, CODIGOVEICULO, HORAPREVISTAINICIO, CODIGOEMPRESA FROM TROCAVEICULOIMP ORDER BY CODIGOEMPRESA DESC");
            Assert.Equal(new[] { "outra", "Rota 1" }, lTrocas.Select(t => (string)t.CODIGOLINHA));
            var lTroca = lTrocas[1];
            Assert.Equal(new object[] { "Segunda", "J1", "V-100", Segunda.AddHours(8).AddMinutes(1), 7 },
                new object[] { lTroca.CODIGOTABELA, lTroca.CODIGOJORNADA, lTroca.CODIGOVEICULO, lTroca.HORAPREVISTAINICIO, lTroca.CODIGOEMPRESA });
            // The swap is expected to be marked applied.
            Assert.Equal("T", Query<string>("SELECT APLICADO FROM ROTA_INDUSTRIAL_TROCA_VEICULO").Single());
        }

        [Theory]
        [InlineData("firebird")]
        [InlineData("postgres")]
        public void ExporterQueriesReturnTheirRowsOnTheConfiguredDatabase(string aBanco)
        {
            // The theory runs once per database named here, and Dispose removes the setting
            // afterwards.
            Environment.SetEnvironmentVariable("EXPORTADOR_BANCO", aBanco);
            foreach (var lTable in new[] { "TABELAS_VERTICAIS", "TAB_VERT_EXPORTACAO", "TAB_PACOTE_EXPORTACAO", "TAB_PACOTE_TABELAS_VERTICAIS",
                "TAB_VERT_REGRA_EXP", "TAB_VERT_SCRIPTS", "TAB_VERT_CAMPOS", "TAB_VERT_REPOSITORIO", "TAB_VERT_TRANSPORTADOR" })
                Sql("DELETE FROM " + lTable);
            Sql("INSERT INTO TABELAS_VERTICAIS (CODIGO, DESCRICAO, CODIGO_EMPRESA, APAGADO) VALUES (1, 'Clientes', 7, 'F')");
            // Three export rows of table 1, with statuses 1, 2 and 3. The history query is
            // expected to count 2 of them.
            for (int i = 1; i <= 3; i++)
                Sql("INSERT INTO TAB_VERT_EXPORTACAO (CODIGO, CODIGO_TABELA, STATUS, APAGADO) VALUES (@i, 1, @i, 'F')", new { i });
            Sql("INSERT INTO TAB_PACOTE_EXPORTACAO (CODIGO, DESCRICAO, CODIGO_TRANSPORTADOR, APAGADO) VALUES (4, 'Pacote', 6, 'F')");
            Sql("INSERT INTO TAB_PACOTE_TABELAS_VERTICAIS (CODIGO, CODIGO_PACOTE, CODIGO_TABELA, SEQUENCIA, APAGADO) VALUES (1, 4, 1, 1, 'F')");
            Sql("INSERT INTO TAB_VERT_REGRA_EXP (CODIGO, CODIGO_TABELA, CODIGO_PACOTE, APAGADO) VALUES (1, 1, 4, 'F')");
            Sql("INSERT INTO TAB_VERT_SCRIPTS (CODIGO, CODIGO_TABELA, SCRIPT, APAGADO) VALUES (1, 1, 'x', 'F')");
            Sql("INSERT INTO TAB_VERT_CAMPOS (CODIGO, CODIGO_TABELA, DESCRICAO, APAGADO) VALUES (1, 1, 'nome', 'F')");
            Sql("INSERT INTO TAB_VERT_REPOSITORIO (CODIGO, CODIGO_CAMPO, CODIGO_TABELA, CODIGO_GRUPO, VALOR_STRING, APAGADO) VALUES (1, 1, 1, 5, 'Ana', 'F')");
            Sql("INSERT INTO TAB_VERT_TRANSPORTADOR (CODIGO, CODIGO_EMPRESA, URL_SERVICO, APAGADO) VALUES (6, 7, 'http://localhost', 'F')");
            // The same parameter object is passed to every query.
            var lParam = new { codigo_pacote = 4, codigo_tabela = 1, codigo_grupo = 0, codigo_transportador = 6 };

            using (var lCon = new DapperConFactory().Con)
            {
                // Each query is expected to return the single row that setup wrote for it, and the
                // column checked comes from that row.
                Assert.Equal(2, lCon.Query<int>(Sql_Fb_Pg_Export.ExportadorHistorico.Sql, lParam).Single());
                Assert.Single(lCon.Query(Sql_Fb_Pg_Export.ExportadorRegras.Sql, lParam));
                Assert.Equal(6, lCon.Query<Campos>(Sql_Fb_Pg_Export.ExportadorPacoteExportacao.Sql, lParam).Single().codigo_transportador);
                Assert.Equal(7, lCon.Query<Campos>(Sql_Fb_Pg_Export.ExportadorScripts.Sql, lParam).Single().codigo_empresa);
                Assert.Equal("nome", lCon.Query<Campos>(Sql_Fb_Pg_Export.ExportadorTabela.Sql, lParam).Single().descricao_campo);
                Assert.Equal("Ana", lCon.Query<Campos>(Sql_Fb_Pg_Export.ExportadorRegistros.Sql, lParam).Single().valor_string);
                Assert.Equal("http://localhost", lCon.Query<Campos>(Sql_Fb_Pg_Export.ExportadorTransportador.Sql, lParam).Single().url_servico);
            }
        }
    }
}
