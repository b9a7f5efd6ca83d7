/*
 * One stop of a route. Its times are times of day, later placed on the execution date by
 * PluginFCV.CriarTerminal.
 */
using System;

namespace PluginFcvColeta.Model
{
    public class RotaIndustrialEntidade
    {
        public Int32 Codigo_Rota_Entidade { get; set; }
        public Int32 Codigo_Rota_Industrial { get; set; }
        /// <summary>
        /// A value above zero makes the terminal id "CLI_" plus this code. Otherwise "REF_" plus
        /// Codigo_Referencia is used.
        /// </summary>
        public Int32? Codigo_Cliente { get; set; }
        public Int32? Codigo_Referencia { get; set; }
        /// <summary>
        /// Offset in seconds that PluginFCV adds to both times when it is nonzero.
        /// </summary>
        public Int32? Delta_Inicio { get; set; }
        public TimeSpan? Chegada_Prevista { get; set; }
        public TimeSpan? Saida_Prevista { get; set; }
        public Int32 Sequencia { get; set; }

    }
}
