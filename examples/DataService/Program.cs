// The server's and the client's part: a channel to DataService, a LINQ client with the business-rules provider,
// a DataContext over its tables, a query, a new row, ApplyChanges, the result printed.
// Usage: dotnet run --project examples/DataService -- "<descricao of the new row>"
using System;
using System.Linq;
using BranoMex.DataAbstract.Linq;
using BranoMex.DataAbstract.Scripting;
using BranoMex.SDK;
using PluginExportacaoJalberio;
using TabelasVerticais;

var lAdapter = new LinqRemoteDataAdapter {
    RemoteService = new RemoteService(new BinMessage(), new InProcessClientChannel(), "DataService"),
    ScriptProvider = new EcmaScriptProvider()
};
var lContext = new DataContext {
    MacroGravar = lAdapter.GetTable<MacroGravar>(),
    MacrosPendentesAtualizar = lAdapter.GetTable<MacrosPendentesAtualizar>(),
    MacrosPendentesCarregar = lAdapter.GetTable<MacrosPendentesCarregar>()
};

foreach (var lMacro in lAdapter.GetTable<MacroGravar>().Where(m => m.CODIGO > 0).OrderBy(m => m.CODIGO))
    Console.WriteLine($"MacroGravar {lMacro.CODIGO}: {lMacro.DESCRICAO}");

var lNova = new MacroGravar { DESCRICAO = args.Length > 0 ? args[0] : "nova macro" };
lAdapter.InsertRow(lNova);
lAdapter.ApplyChanges();
Console.WriteLine($"added MacroGravar {lNova.CODIGO}: {lNova.DESCRICAO}");
Console.WriteLine($"MacroGravar rows: {lContext.MacroGravar.Count()}");
