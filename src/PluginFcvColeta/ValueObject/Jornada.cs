/*
 * Formats a start and end time as "hh:mm - hh:mm" for the jornada code.
 */
using System;

namespace PluginFcvColeta.ValueObject
{
    public class Jornada
    {
        public Jornada(TimeSpan chegada, TimeSpan saida)
        {
            Chegada = chegada;
            Saida = saida;
        }

        public TimeSpan Chegada { get; private set; }
        public TimeSpan Saida { get; private set; }

        public override string ToString()
        {
            // Only the hours and minutes components are shown. 06:00 and 14:30 give "06:00 -
            // 14:30". A span of 1 day 01:10 shows "01:10".
            return Chegada.ToString(@"hh\:mm") + " - " + Saida.ToString(@"hh\:mm");
        }
    }
}
