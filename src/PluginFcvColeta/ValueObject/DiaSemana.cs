/*
 * Maps a date to a Portuguese weekday name without accents. PluginFCV and PluginTrocaVeiculo use
 * it as the table code. The names match RotaIndustrial's weekday flag properties.
 */
using System;

namespace PluginFcvColeta.ValueObject
{

    public class DiaSemana
    {
        public DiaSemana(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; private set; }

        public override string ToString()
        {
            switch (Date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    return "Segunda";
                case DayOfWeek.Tuesday:
                    return "Terca";
                case DayOfWeek.Wednesday:
                    return "Quarta";
                case DayOfWeek.Thursday:
                    return "Quinta";
                case DayOfWeek.Friday:
                    return "Sexta";
                case DayOfWeek.Saturday:
                    return "Sabado";
                // Sunday is the only DayOfWeek value left, so the default returns "Domingo".
                default:
                    return "Domingo";
            }
        }
    }
}
