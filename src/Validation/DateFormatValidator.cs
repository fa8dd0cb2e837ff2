using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Validation
{
    /// <summary>
    /// Validación del formato de las fechas (sin hora) de los comprobantes.
    /// </summary>
    internal static class DateFormatValidator
    {
        private static readonly Regex fecha = DataValidator.Patron(DataValidator.PatronFecha);

        /// <summary>Fecha del SAT (t_Fecha): yyyy-MM-dd, y que la fecha exista.</summary>
        public static bool IsValid(string valor)
        {
            DateTime resultado;
            return valor != null && fecha.IsMatch(valor)
                && DateTime.TryParseExact(valor, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out resultado);
        }
    }
}
