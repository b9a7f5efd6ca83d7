/*
 * Route read by ProvedorDAO.CarregarRota_RotaEntidade together with its stops. PluginFCV turns
 * each surviving route into one LinhasTabelasImp header and its stops into LinhasTerminaisImp
 * rows.
 */
using System;
using System.Collections.Generic;

namespace PluginFcvColeta.Model
{
    public class RotaIndustrial
    {
        public Int32 Codigo { get; set; }
        public String Descricao { get; set; }
        public String Identificador { get; set; }
        /// <summary>
        /// The weekday flags count as set only when they equal "T" exactly, in
        /// PluginFCV.FiltrarRotasDiaSemana.
        /// </summary>
        public String Segunda { get; set; }
        public String Terca { get; set; }
        public String Quarta { get; set; }
        public String Quinta { get; set; }
        public String Sexta { get; set; }
        public String Sabado { get; set; }
        public String Domingo { get; set; }
        public Int32 Codigo_Empresa { get; set; }
        public String Identificador_Veiculo { get; set; }
        public TimeSpan Saida_Garagem { get; set; }
        /// <summary>
        /// Gives the header's execution date and weekday table. A null falls back to DateTime's
        /// default, which DiaSemana names "Segunda".
        /// </summary>
        public DateTime? Data_Agenda_Execucao { get; set; }

        /// <summary>
        /// The stops of the route. A route is dropped whole if any stop lacks both times.
        /// </summary>
        public List<RotaIndustrialEntidade> RotaIndustrialEntidades { get; set; }
    }
}
