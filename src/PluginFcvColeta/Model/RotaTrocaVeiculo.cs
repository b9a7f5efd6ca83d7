/*
 * Vehicle swap loaded by ProvedorDAO.CarregarTrocasVeiculos and mapped by
 * PluginTrocaVeiculo.CriarTroca into a TrocaVeiculosImp row. Private setters leave most values
 * read-only to other code.
 */
using System;

namespace PluginFcvColeta.Model
{
    public class RotaTrocaVeiculo
    {
        /// <summary>
        /// The smallest and largest Codigo of a batch form the range passed to AplicarTrocas.
        /// </summary>
        public int Codigo { get; private set; }
        public int CodigoRotaIndustrial { get; private set; }
        public string Descricao { get; private set; }
        public DateTime Data_Execucao { get; private set; }
        public DateTime Data_Hora_Inicio { get; private set; }
        public string Identificador { get; private set; }
        public TimeSpan Chegada_Prevista { get; private set; }
        public TimeSpan Saida_Prevista { get; private set; }
        public string Jornada { get; set; }

        public int Codigo_empresa { get; set; }

    }
}
