// The exporter host's part: runs the plug-ins for a company and a date, as the exporter does.
// Usage: dotnet run --project examples/Exportador -- <codigoEmpresa> <yyyy-MM-dd>
using System;
using System.Globalization;
using APIExportador.Dapper;
using Dapper;
using ExportadorDA.Model;
using PluginFcvColeta.Plugin;
using TabelasVerticais.API;

var lCodigoEmpresa = int.Parse(args[0]);
PluginSharedMemory.Session["CodigoEmpresa"] = lCodigoEmpresa;
PluginSharedMemory.Session["DataExecucao"] = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);

using (var lCon = new DapperConFactory().Con)
    foreach (var lRegra in lCon.Query(Sql_Fb_Pg_Export.ExportadorRegras.Sql))
        Console.WriteLine("regra: " + lRegra);

foreach (IPluginExportacao lPlugin in new IPluginExportacao[] { new PluginFCV(), new PluginTrocaVeiculo() })
{
    if (lPlugin.Iniciar())
        lPlugin.GerarMacrosExportacao(lCodigoEmpresa);
    ((IDisposable)lPlugin).Dispose();
}

using (var lCon = new DapperConFactory().Con)
    foreach (var lTabela in new[] { "linhastabelaimp", "linhasterminaisimp", "trocaveiculoimp" })
        foreach (var lLinha in lCon.Query("SELECT * FROM " + lTabela))
            Console.WriteLine(lTabela + ": " + lLinha);
