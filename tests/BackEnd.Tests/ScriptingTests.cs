/*
 * Runs EcmaScriptProvider hooks from scripts that the tests load directly with LoadScript or
 * attach to the MacroGravar dataset as client or server business rules. The context is either a
 * Cliente (no session, not a server, with the schema read from DataService) or a DataService
 * itself. Messages from a script's log calls reach fLog through the provider's Log event, and many
 * assertions check their exact order. The constructor empties MACROGRAVAR so Descricoes sees only
 * the rows of the current test. The Database collection keeps these tests from running in parallel
 * with the other tests in that collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using APIExportador.Dapper;
using BranoMex.DataAbstract;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Scripting;
using BranoMex.DataAbstract.Server;
using BranoMex.Script.EcmaScript;
using Dapper;
using PluginExportacaoJalberio;
using Xunit;

namespace BackEnd.Tests
{
    // EcmaScriptProvider running business rules the tests write, on a client context or on DataService over Firebird.
    [Collection("Database")]
    public class ScriptingTests
    {
        readonly EcmaScriptProvider fProvider = new EcmaScriptProvider();
        /// <summary>
        /// every log message the scripts emit, in the order they arrive.
        /// </summary>
        readonly List<string> fLog = new List<string>();

        // a client: the service's schema, with the given client script on MacroGravar
        class Cliente : IScriptContext
        {
            public bool IsServer { get { return false; } }
            public IScriptSession Session { get { return null; } }
            public Schema Schema { get; set; }
        }

        public ScriptingTests()
        {
            // subscribes before any script is loaded, so no message is lost.
            fProvider.Log += (s, e) => fLog.Add(e.Message);
            using (var lCon = new DapperConFactory().Con)
                lCon.Execute("DELETE FROM MACROGRAVAR");
        }

        /// <summary>
        /// "js" is the default language; UnsupportedLanguageIsRefused passes another language name
        /// here.
        /// </summary>
        static SchemaBusinessRuleScript Script(string aScript, string aLanguage = "js")
        {
            return new SchemaBusinessRuleScript { Script = aScript, ScriptLanguageStr = aLanguage };
        }

        /// <summary>
        /// loads the service's schema XML into a new Schema and puts the given script on
        /// MacroGravar as its client rules.
        /// </summary>
        static Cliente ClienteCom(string aScript, string aLanguage = "js")
        {
            var lSchema = new Schema();
            lSchema.LoadFromXml(new DataService().GetSchema(""));
            lSchema.FindDataset("MacroGravar").BusinessRulesClient = Script(aScript, aLanguage);
            return new Cliente { Schema = lSchema };
        }

        static DeltaChange Linha(IScriptContext aContext, ChangeType aType, int aCodigo, string aDescricao)
        {
            // builds a one-change delta for MacroGravar; CODIGO gets the same old and new value so
            // the row is identified by it, and DESCRICAO is set only among the new values.
            DeltaChange lRow = new Delta(aContext.Schema.FindDataset("MacroGravar")).Add(1);
            lRow.Type = aType;
            lRow.OldValues["CODIGO"] = lRow.NewValues["CODIGO"] = aCodigo;
            lRow.NewValues["DESCRICAO"] = aDescricao;
            return lRow;
        }

        object Chamar(string aFunction, params object[] aArgs)
        {
            // looks up a global function of the loaded script by name and calls it with the
            // arguments.
            return ((EcmaScriptObject)fProvider.Engine.GlobalObject.Get(aFunction)).Call(aArgs);
        }

        static string[] Descricoes()
        {
            // reads the table straight from the database, not through the service, ordered by
            // CODIGO.
            using (var lCon = new DapperConFactory().Con)
                return lCon.Query<string>("SELECT DESCRICAO FROM MACROGRAVAR ORDER BY CODIGO").ToArray();
        }

        [Fact]
        public void ServerRulesSeeAndChangeDataRequests()
        {
            // beforeGetData replaces the request's where so only 'b' is returned; the access hook
            // refuses MacrosPendentesCarregar; direct SQL is allowed only when the first parameter
            // is named p and its value is 1.
            fProvider.LoadScript(@"
                function beforeGetData(tables, infos) {
                    log('get', tables[0], infos.length);
                    infos[0].whereBuilder = WhereBuilder.createBinary(WhereBuilder.createField('DESCRICAO'), WhereBuilder.createConstant('b'), 'Equal');
                }
                function afterGetData(tables, infos) { log('got', infos[0].where.indexOf('DESCRICAO') > 0); }
                function onValidateDataTableAccess(name, names, values, allowed) { return allowed && name != 'MacrosPendentesCarregar'; }
                function onValidateDirectSQLAccess(sql, names, values, allowed) { return names[0] == 'p' && values[0] == 1; }
                function onUnknownSqlMacroIdentifier(id) { return id == 'Hoje' ? 'CURRENT_DATE' : id; }");
            var lService = new DataService { ScriptProvider = fProvider };
            using (var lCon = new DapperConFactory().Con)
                foreach (var lDescricao in new[] { "a", "b" })
                    lCon.Execute("INSERT INTO MACROGRAVAR (DESCRICAO) VALUES (@lDescricao)", new { lDescricao });

            // an empty V5 request would return both rows, but the script's where leaves only "b".
            var lRows = new Bin2DataStreamer().ReadTables(lService.GetData(new[] { "MacroGravar" }, new[] { new TableRequestInfoV5() }))[0];
            Assert.Equal(new object[] { "b" }, lRows.Rows.Cast<System.Data.DataRow>().Select(r => r["DESCRICAO"]));
            Assert.Equal(new[] { "get MacroGravar 1", "got True" }, fLog);
            // the table refused by onValidateDataTableAccess makes GetData throw DAException.
            Assert.Throws<DAException>(() => lService.GetData(new[] { "MacrosPendentesCarregar" }, new[] { new TableRequestInfo() }));
            bool lAllowed = true;
            // the parameter value is 2, not 1, so the hook turns lAllowed false.
            fProvider.ValidateDirectSQLAccess("SELECT 1", new[] { "p" }, new object[] { 2 }, ref lAllowed);
            Assert.False(lAllowed);
            string lMacro = null;
            fProvider.UnknownSqlMacroIdentifier("Hoje", ref lMacro);
            Assert.Equal("CURRENT_DATE", lMacro);
        }

        [Fact]
        public void ServerRulesProcessTheDeltas()
        {
            fProvider.LoadScript(@"
                function onCreateTransaction() { log('transaction'); }
                function beforeProcessDelta(delta) { log('delta', delta.name, delta.count); }
                function beforeProcessDeltaChange(delta, change, refreshed, canRemove) {
                    if (change.isInsert) change.newValues.DESCRICAO = change.newValues.DESCRICAO + ' (servidor)';
                    return change.isInsert;
                }
                function afterProcessDeltaChange(delta, change, refreshed) { log('feito', change.newValues.CODIGO > 0, refreshed); }
                function onProcessError(delta, change, canContinue, message) { log('erro', change.changeID); return true; }
                function afterProcessDelta(delta) { log('fim', delta.count); }
                function beforeCommit() { log('commit'); }
                function afterCommit() { log('committed'); }");
            var lService = new DataService { ScriptProvider = fProvider };
            ((IScriptContext)lService).Schema.FindDataset("MacroGravar").BusinessRulesServer =
                Script("function beforePost(row) { row.newValues.DESCRICAO = row.newValues.DESCRICAO.toUpperCase(); }");
            var lDelta = new Delta(((IScriptContext)lService).Schema.FindDataset("MacroGravar"));
            lDelta.Add(1).Type = ChangeType.Insert;
            lDelta.Changes[0].NewValues["DESCRICAO"] = "x";
            // an update of CODIGO -1 has no row to change; onProcessError logs it and returns
            // true, and the answer holds only this change, marked Failed.
            DeltaChange lGone = lDelta.Add(2);
            lGone.Type = ChangeType.Update;
            lGone.OldValues["CODIGO"] = lGone.NewValues["CODIGO"] = -1;
            lGone.NewValues["DESCRICAO"] = "y";

            var lStreamer = new Bin2DataStreamer();
            Delta lAnswer = lStreamer.ReadDeltas(lService.UpdateData(lStreamer.WriteDeltas(new[] { lDelta })))[0];

            Assert.Equal(new[] { "X (SERVIDOR)" }, Descricoes());
            Assert.Equal(ChangeStatus.Failed, lAnswer.Changes.Single().Status);
            // the log shows the hook order: transaction, delta start, each change, the error, the
            // delta's end, then commit.
            Assert.Equal(new[] { "transaction", "delta MacroGravar 2", "feito True True", "erro 2", "fim 1", "commit", "committed" }, fLog);
        }

        [Fact]
        public void CommandAndLoginRulesAnswer()
        {
            // a client context with no rules; the command and login hooks here are called directly
            // on the provider.
            fProvider.Context = ClienteCom("");
            fProvider.LoadScript(@"
                function beforeExecuteCommand(sql, name, names, values) { log('before', name, names[0], values[0]); }
                function afterExecuteCommand(sql, name, names, values, rows) { log('after', name, rows); }
                function afterLogin(user, params) { log('login', user, params.Origem); }
                function onLogin(params) { return params.Senha == 'certa'; }
                function beforeLogout() { log('bye'); }
                function onLogout() { log('out'); }");
            var lParameters = new[] { new DataParameter { Name = "Codigo", Value = 5 } };

            fProvider.BeforeExecuteCommand("DELETE", "Limpar", lParameters);
            fProvider.AfterExecuteCommand("DELETE", "Limpar", lParameters, 3);
            fProvider.AfterLogin("ana", new Hashtable { { "Origem", "web" } });
            // DoLogin returns what onLogin returns, so only the right password is accepted.
            Assert.True(fProvider.DoLogin(new Hashtable { { "Senha", "certa" } }));
            Assert.False(fProvider.DoLogin(new Hashtable { { "Senha", "errada" } }));
            // both are true because the script defines onLogin and onLogout.
            Assert.True(fProvider.HasDoLogin && fProvider.HasDoLogout);
            fProvider.BeforeLogout();
            fProvider.DoLogout();
            Assert.Equal(new[] { "before Limpar Codigo 5", "after Limpar 3", "login ana web", "bye", "out" }, fLog);
        }

        [Fact]
        public void ScriptsReadAndWriteTheServicesDataThroughLda()
        {
            // a DataService context gives scripts the lda object for reading and writing the
            // service's data.
            fProvider.Context = new DataService();
            fProvider.LoadScript(@"
                function run() {
                    lda.insert('MacroGravar', { DESCRICAO: 'via lda' });
                    lda.applyChanges();
                    var row = lda.selectSQL('SELECT CODIGO, DESCRICAO FROM MACROGRAVAR WHERE DESCRICAO = :d', [{ key: 'd', value: 'via lda' }]).nextRow();
                    lda.update('MacroGravar', { CODIGO: row.CODIGO }, { DESCRICAO: 'alterada' });
                    lda.insert('MacroGravar', { DESCRICAO: 'descartada' });
                    lda.discardChanges();
                    lda.update('MacroGravar', { CODIGO: row.CODIGO }, { DESCRICAO: 'alterada' });
                    lda.applyChanges();
                    var found = lda.selectWhere('MacroGravar', ['DESCRICAO'],
                        WhereBuilder.createBinary(WhereBuilder.createField('CODIGO'), WhereBuilder.createConstant(row.CODIGO), 'Equal'), []);
                    log(found.count, found.nextRow().DESCRICAO);
                    return row.CODIGO;
                }");

            // run inserts and applies, finds the row with parameterized SQL, throws away an update
            // and an insert with discardChanges, then applies the update again, so only "alterada"
            // is left.
            object lCodigo = Chamar("run");

            Assert.Equal(new[] { "alterada" }, Descricoes());
            Assert.Equal(new[] { "1 alterada" }, fLog);
            // a column the delta does not log is written to the final row
            SchemaField lDescricao = fProvider.Context.Schema.FindDataset("MacroGravar").Fields.FindItem("DESCRICAO");
            // turned off so that the empty update does not log DESCRICAO; it is turned back on
            // before change, whose update must log it.
            lDescricao.LogChanges = false;
            fProvider.LoadScript(@"
                function final(codigo) {
                    lda.update('MacroGravar', { CODIGO: codigo }, { });
                    var row = lda.deltas[0][0].finalRow;
                    row.DESCRICAO = 'final';
                    lda.discardChanges();
                    return row.DESCRICAO;
                }");
            Assert.Equal("final", Chamar("final", lCodigo));
            lDescricao.LogChanges = true;
            fProvider.LoadScript(@"
                function remove(codigo) { lda.remove('MacroGravar', { CODIGO: codigo }); lda.applyChanges(); }
                function change(codigo) { lda.update('MacroGravar', { CODIGO: codigo }, { DESCRICAO: 'x' }); lda.applyChanges(); }");
            // remove deletes the row and applies at once, so the table is left empty.
            Chamar("remove", lCodigo);
            Assert.Empty(Descricoes());
            // the row is gone: its update fails
            Assert.Throws<DAUpdatesFailedException>(() => Chamar("change", lCodigo));
        }

        [Fact]
        public void TableWithoutScriptHasNoRules()
        {
            fProvider.Context = ClienteCom("function onNewRow(row) { row.DESCRICAO = 'nova'; }");
            // the client rule is removed after the row is built, so the provider must no longer
            // find a rule for MacroGravar.
            DeltaChange lRow = Linha(fProvider.Context, ChangeType.Insert, 0, "x");
            ((Cliente)fProvider.Context).Schema.FindDataset("MacroGravar").BusinessRulesClient = null;

            Assert.False(fProvider.get_HasOnNewRow("MacroGravar"));
            fProvider.OnNewRow(lRow);
            Assert.Equal("x", lRow.NewValues["DESCRICAO"]);
        }

        [Fact]
        public void UnsupportedLanguageIsRefused()
        {
            // the dataset's rules name VBScript, and the provider refuses them with a DAException
            // that names the language.
            fProvider.Context = ClienteCom("Sub OnNewRow(row)", "VBScript");

            var lError = Assert.Throws<DAException>(() => fProvider.OnNewRow(Linha(fProvider.Context, ChangeType.Insert, 0, "x")));
            Assert.Contains("VBScript", lError.Message);
        }

        [Fact]
        public void FailRaisesScriptExceptionWithItsArguments()
        {
            // fail joins its arguments with spaces into the ScriptException message; CODIGO 8 does
            // not match the test's condition and passes.
            fProvider.Context = ClienteCom("function beforeDelete(row) { if (row.oldValues.CODIGO == 7) fail('linha', row.oldValues.CODIGO, 'protegida'); }");

            fProvider.BeforeDelete(Linha(fProvider.Context, ChangeType.Delete, 8, "x"));
            var lError = Assert.Throws<ScriptException>(() => fProvider.BeforeDelete(Linha(fProvider.Context, ChangeType.Delete, 7, "x")));
            Assert.Equal("linha 7 protegida", lError.Message);
        }

        [Fact]
        public void UndefinedHookKeepsTheDefaultAnswer()
        {
            fProvider.Context = ClienteCom("");
            // the script defines only beforeLogout, so every other hook keeps its default answer.
            fProvider.LoadScript("function beforeLogout() { }");
            bool lAllowed = true;
            string lMacro = null;

            fProvider.ValidateDataTableAccess("MacroGravar", new string[0], new object[0], ref lAllowed);
            fProvider.UnknownSqlMacroIdentifier("Hoje", ref lMacro);
            Assert.True(lAllowed);
            // with no handler, the macro comes back as its own identifier and access stays
            // allowed.
            Assert.Equal("Hoje", lMacro);
            Assert.False(fProvider.HasDoLogin || fProvider.HasDoLogout);
            Assert.False(fProvider.DoLogin(new Hashtable()));
        }

        [Fact]
        public void ScriptsPutPlainItemsIntoSchemaLists()
        {
            fProvider.Context = ClienteCom("");
            // adds a twice, then replaces index 1 with b; the list must end as A, B, holding the
            // very objects passed in.
            fProvider.LoadScript("function put(a, b) { schema.relationships.add(a); schema.relationships.add(a); schema.relationships[1] = b; }");
            var lItems = new[] { new SchemaRelationship { Name = "A" }, new SchemaRelationship { Name = "B" } };

            Chamar("put", lItems[0], lItems[1]);
            Assert.Equal(lItems, fProvider.Context.Schema.Relationships);
        }

        [Fact]
        public void ClientContextHidesLdaAndConnections()
        {
            // the rule writes what it sees of lda and isServer into the row.
            string lRegra = "function onNewRow(row) { row.DESCRICAO = [typeof lda, isServer].join(' '); }";
            fProvider.LoadScript("function seen() { return [typeof lda, typeof connections, typeof schema, isServer].join(' '); }");
            fProvider.Context = new DataService();
            fProvider.Context.Schema.FindDataset("MacroGravar").BusinessRulesClient = Script(lRegra);
            // a server context exposes lda, connections and schema, and isServer is true.
            Assert.Equal("object object object true", Chamar("seen"));
            DeltaChange lRow = Linha(fProvider.Context, ChangeType.Insert, 0, "x");
            fProvider.OnNewRow(lRow);
            Assert.Equal("object true", lRow.NewValues["DESCRICAO"]);

            // after switching to a client context, lda and connections are undefined and isServer
            // is false.
            fProvider.Context = ClienteCom(lRegra);
            Assert.Equal("undefined undefined object false", Chamar("seen"));
            // the table's rules see the new context too
            fProvider.OnNewRow(lRow);
            Assert.Equal("undefined false", lRow.NewValues["DESCRICAO"]);
        }
    }
}
