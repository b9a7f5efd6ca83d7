// Stand-in for the exporter host's API (APIExportador): the exporter's settings.
using System;

namespace APIExportador.Config
{
    public static class Configuracao
    {
        // EXPORTADOR_BANCO: "firebird" (default) or "postgres"
        public static bool isFirebird
        {
            get { return !string.Equals(Environment.GetEnvironmentVariable("EXPORTADOR_BANCO"), "postgres", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
