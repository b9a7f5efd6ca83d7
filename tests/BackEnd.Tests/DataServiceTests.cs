/*
 * Every test starts from a MACROGRAVAR table holding only two rows, 'ligar' and 'parar', which the
 * constructor writes, and the keys the database gave them are kept in fLigar and fParar. xUnit
 * builds a new instance for each test, so the table is reset before every test. The service is
 * reached in process over InProcessClientChannel with BinMessage. Some tests use the generated
 * proxies, whose binary table streams Ler decodes. The rest use a LinqRemoteDataAdapter built on
 * Servico(). Several tests check query translation by running the same LINQ query remotely and
 * over rows already loaded into memory, and comparing the results.
 */
using System;
using System.Data;
using System.Linq;
using APIExportador.Dapper;
using BranoMex.DataAbstract;
using BranoMex.DataAbstract.Linq;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Scripting;
using BranoMex.DataAbstract.Server;
using BranoMex.SDK;
using Dapper;
using PluginExportacaoJalberio;
using TabelasVerticais;
using Xunit;

namespace BackEnd.Tests
{
    // DataService on Firebird, called through its proxies and through the LINQ client, on rows the tests write.
    [Collection("Database")]
    public class DataServiceTests
    {
        /// <summary>
        /// Keys of the two seed rows. 'parar' is inserted second, so tests asserting that a new
        /// row's key exceeds fParar expect each insert to get a larger key than the one before.
        /// </summary>
        readonly int fLigar, fParar;

        /// <summary>
        /// Each call builds a new RemoteService bound to the service named "DataService", so no two
        /// adapters share one.
        /// </summary>
        static RemoteService Servico()
        {
            return new RemoteService(new BinMessage(), new InProcessClientChannel(), "DataService");
        }

        /// <summary>
        /// Single() throws unless the stream holds exactly one table, which is what a request
        /// naming one table should return.
        /// </summary>
        static DataTable Ler(byte[] aDados)
        {
            return new Bin2DataStreamer().ReadTables(aDados).Single();
        }

        public DataServiceTests()
        {
            using (var lCon = new DapperConFactory().Con)
            {
                // Emptying the table first leaves only the two rows below, whatever earlier tests
                // or runs wrote.
                lCon.Execute("DELETE FROM MACROGRAVAR");
                // RETURNING hands back the key the database generated, and ExecuteScalar reads it.
                fLigar = lCon.ExecuteScalar<int>("INSERT INTO MACROGRAVAR (DESCRICAO) VALUES ('ligar') RETURNING CODIGO");
                fParar = lCon.ExecuteScalar<int>("INSERT INTO MACROGRAVAR (DESCRICAO) VALUES ('parar') RETURNING CODIGO");
            }
        }

        [Fact]
        public void ClientCallsTheServiceThroughItsProxies()
        {
            IDataService lService = CoDataService.Create(new BinMessage(), new InProcessClientChannel());
            // An empty name passed to GetSchema is expected to return schema text that mentions
            // the MacrosPendentesCarregar dataset.
            Assert.Contains("MacrosPendentesCarregar", lService.GetSchema(""));
            Assert.Equal(2, Ler(lService.GetData(new[] { "MacroGravar" }, new[] { new TableRequestInfo() })).Rows.Count);

            // The Begin/End pair of the async proxy must return the same two rows as the
            // synchronous GetData call.
            var lProxy = new DataService_AsyncProxy(new BinMessage(), new InProcessClientChannel());
            var lAsync = lProxy.BeginGetData(new[] { "MacroGravar" }, new[] { new TableRequestInfo() }, null, null);
            Assert.Equal(2, Ler(lProxy.EndGetData(lAsync)).Rows.Count);
        }

        [Fact]
        public void LinqClientQueriesTheServicesRows()
        {
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico() };
            var lContext = new DataContext { MacroGravar = lAdapter.GetTable<MacroGravar>() };
            var lMacros = lAdapter.GetTable<MacroGravar>();

            // Ordering by CODIGO gives 'ligar' first because it was inserted first.
            Assert.Equal(new[] { "ligar", "parar" }, lContext.MacroGravar.OrderBy(m => m.CODIGO).Select(m => m.DESCRICAO));
            Assert.Equal(fParar, lMacros.Where(m => m.DESCRICAO.StartsWith("pa")).First().CODIGO);
            Assert.Equal(2, lMacros.Count());
            // A filter that matches nothing should give an empty list rather than an error.
            Assert.Empty(lMacros.Where(m => m.DESCRICAO == "nenhuma").ToList());
            // Execute returns one result per query, in the order the queries were given, each a
            // list of its row type. MacrosPendentesCarregar is expected to be empty because no
            // test writes to it.
            var lResultados = lAdapter.Execute(new IQueryable[] { lMacros.Where(m => m.CODIGO == fLigar), lAdapter.GetTable<MacrosPendentesCarregar>() });
            Assert.Equal("ligar", ((System.Collections.Generic.IList<MacroGravar>)lResultados[0]).Single().DESCRICAO);
            Assert.Empty((System.Collections.IList)lResultados[1]);
        }

        [Fact]
        public void LinqClientQueriesAsyncAndWithDynamicWhere()
        {
            // With UseDynamicWhere on, both an equality and a Contains condition must still select
            // exactly one row each.
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico(), UseDynamicWhere = true };
            var lQuery = lAdapter.GetTable<MacroGravar>().Where(m => m.DESCRICAO == "parar");
            Assert.Equal(fParar, lQuery.Single().CODIGO);
            Assert.Equal(fLigar, lAdapter.GetTable<MacroGravar>().Where(m => m.DESCRICAO.Contains("iga")).Single().CODIGO);

            var lAsync = lAdapter.BeginExecute(new IQueryable[] { lQuery }, null, null);
            lAdapter.EndExecute(lAsync);
            // The rows are deleted through a separate connection after the fetch. If ToList
            // queried the database again it would find nothing, so the last assertion only passes
            // on the fetched rows.
            using (var lCon = new DapperConFactory().Con)
                lCon.Execute("DELETE FROM MACROGRAVAR");
            // the query answers what the asynchronous call fetched
            Assert.Equal(fParar, lQuery.ToList().Single().CODIGO);
        }

        [Fact]
        public void ApplyChangesWritesInsertsUpdatesDeletesAndMergesTheNewKey()
        {
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico() };
            var lMacros = lAdapter.GetTable<MacroGravar>();
            // Loading the 'ligar' row gives UpdateRow an original it has actually read.
            var lLista = lMacros.Where(m => m.CODIGO == fLigar).ToDABindingList();
            var lNova = new MacroGravar { DESCRICAO = "acelerar" };
            // The new row has no CODIGO yet. The assertion after ApplyChanges expects the
            // generated key to be written back into this same object.
            lAdapter.InsertRow(lNova);
            lAdapter.DeleteRow(new MacroGravar { CODIGO = fParar, DESCRICAO = "parar" });
            lAdapter.UpdateRow(lLista[0], new MacroGravar { CODIGO = fLigar, DESCRICAO = "ligar motor" });
            // A row made by NewRow and only filled in afterwards is expected to be saved as an
            // insert as well.
            var lNovaDepois = lAdapter.NewRow<MacroGravar>();
            lNovaDepois.DESCRICAO = "frear";

            lAdapter.ApplyChanges();

            Assert.True(lNova.CODIGO > fParar);
            // 'parar' is gone because it was deleted. The expected order holds because both new
            // keys are larger than fLigar and 'acelerar' is inserted before 'frear'.
            Assert.Equal(new[] { "ligar motor", "acelerar", "frear" }, lMacros.ToList().OrderBy(m => m.CODIGO).Select(m => m.DESCRICAO));
        }

        [Fact]
        public void BindingListEditsAreSaved()
        {
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico() };
            var lLista = lAdapter.GetTable<MacroGravar>().ToDABindingList();
            // The edited row is removed next, so the expected outcome is a delete and not an
            // update.
            lLista.Single(m => m.CODIGO == fParar).DESCRICAO = "parado";
            lLista.RemoveAt(lLista.IndexOf(lLista.Single(m => m.CODIGO == fParar)));
            var lNova = new MacroGravar { DESCRICAO = "frear" };
            // The added item is expected to be inserted, with its generated key merged back into
            // lNova.
            lLista.Add(lNova);
            lLista.Single(m => m.CODIGO == fLigar).DESCRICAO = "ligar motor";

            lLista.SaveChanges(lAdapter);

            Assert.True(lNova.CODIGO > fParar);
            Assert.Equal(new[] { "ligar motor", "frear" }, lAdapter.GetTable<MacroGravar>().ToList().OrderBy(m => m.CODIGO).Select(m => m.DESCRICAO));
        }

        [Fact]
        public void UpdateOfARowThatIsGoneFailsWithItsMessage()
        {
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico() };
            // fParar + 100 is used as a key that neither seed row has, so the update matches no
            // row.
            var lAntiga = new MacroGravar { CODIGO = fParar + 100, DESCRICAO = "x" };
            lAdapter.UpdateRow(lAntiga, new MacroGravar { CODIGO = lAntiga.CODIGO, DESCRICAO = "y" });

            // Exactly one failed change is expected, and it must carry a non-empty message.
            var lErro = Assert.Throws<DAUpdatesFailedException>(() => lAdapter.ApplyChanges());
            Assert.NotEmpty(Assert.Single(lErro.FailedChanges).Message);
        }

        [Fact]
        public void ClientRulesOfTheSchemaReadFromTheServiceRunOnNewAndPostedRows()
        {
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico(), ScriptProvider = new EcmaScriptProvider() };
            // The script replaces the client rules on the schema the adapter read from the
            // service. onNewRow fills DESCRICAO, and beforePost appends '!' to the new value.
            lAdapter.Schema.FindDataset("MacroGravar").BusinessRulesClient = new SchemaBusinessRuleScript { Script = @"
                function onNewRow(row) { row.DESCRICAO = 'nova'; }
                function beforePost(row) { row.newValues.DESCRICAO = row.newValues.DESCRICAO + '!'; }" };

            // NewRow runs onNewRow at once, before anything is saved.
            Assert.Equal("nova", lAdapter.NewRow<MacroGravar>().DESCRICAO);
            lAdapter.UpdateRow(new MacroGravar { CODIGO = fLigar, DESCRICAO = "ligar" }, new MacroGravar { CODIGO = fLigar, DESCRICAO = "ligado" });
            lAdapter.ApplyChanges();

            // 'ligado!' shows that beforePost ran on the update. 'nova' has no '!', so the test
            // expects beforePost to change only the updated row, while the row from NewRow is
            // still saved by ApplyChanges.
            Assert.Equal(new[] { "ligado!", "parar", "nova" }, lAdapter.GetTable<MacroGravar>().ToList().OrderBy(m => m.CODIGO).Select(m => m.DESCRICAO));
        }

        [Fact]
        public void StoredQueriesComputedValuesAndCompositeJoinsGiveTheRowsOfTheQueryInMemory()
        {
            var lMacros = new LinqRemoteDataAdapter { RemoteService = Servico() }.GetTable<MacroGravar>();
            var lMemoria = lMacros.ToList().AsQueryable();
            string lInicio = "pa";
            // Both results are sorted before comparing, so the order in which the server returns
            // rows does not matter.
            void Igual(Func<IQueryable<MacroGravar>, IQueryable<string>> aConsulta) =>
                Assert.Equal(aConsulta(lMemoria).OrderBy(a => a), aConsulta(lMacros).ToList().OrderBy(a => a));

            // The stored query lGuardada, which filters on the captured lInicio, is reused inside
            // Any as a subquery. Only 'parar' starts with 'pa'.
            Igual(q => { var lGuardada = q.Where(m => m.DESCRICAO.StartsWith(lInicio)); return q.Where(m => lGuardada.Any(g => g.CODIGO == m.CODIGO)).Select(m => m.DESCRICAO); });
            // 'ligar' and 'parar' both have 5 characters, so Distinct leaves the single value "5".
            Igual(q => q.Select(m => m.DESCRICAO.Length).Distinct().Select(n => n.ToString()));
            // Both rows fall into the length-5 group, giving "5:2".
            Igual(q => q.GroupBy(m => m.DESCRICAO.Length).Select(g => g.Key + ":" + g.Count()));
            // The composite key pairs each row only with itself, so each DESCRICAO appears once.
            Igual(q => from a in q join b in q on new { a.DESCRICAO, a.CODIGO } equals new { b.DESCRICAO, b.CODIGO } select a.DESCRICAO);
            // In the group join each row matches only itself, giving "CODIGO:1" for each row.
            Igual(q => from a in q join b in q on new { a.DESCRICAO, a.CODIGO } equals new { b.DESCRICAO, b.CODIGO } into g select a.CODIGO + ":" + g.Count());
        }

        [Fact]
        public void StringJoinsAndDynamicWhereArithmeticGiveTheRowsOfTheQueryInMemory()
        {
            var lAdapter = new LinqRemoteDataAdapter { RemoteService = Servico() };
            var lMemoria = lAdapter.GetTable<MacroGravar>().ToList();
            string lFim = "!", lProcurada = "parar!";

            // Only 'parar' + '!' equals 'parar!', so both sides should give the single key fParar.
            Assert.Equal(lMemoria.Where(m => m.DESCRICAO + lFim == lProcurada).Select(m => m.CODIGO),
                lAdapter.GetTable<MacroGravar>().Where(m => m.DESCRICAO + lFim == lProcurada).Select(m => m.CODIGO));
            lAdapter.UseDynamicWhere = true;
            // The condition holds for keys above the average of the two. With keys 1 and 2: 2*2 =
            // 4 > 3 keeps 2, and 1*2 = 2 fails.
            Assert.Equal(lMemoria.Where(m => m.CODIGO * 2 > fLigar + fParar).Select(m => m.CODIGO),
                lAdapter.GetTable<MacroGravar>().Where(m => m.CODIGO * 2 > fLigar + fParar).Select(m => m.CODIGO));
        }
    }
}
