using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Validation
{
    /// <summary>
    /// Validaciones de formato de los valores de los comprobantes, según los patrones de los esquemas del SAT
    /// (CFDI 3.3/4.0, Pagos 2.0, Nómina 1.2, Retenciones, Comercio Exterior).
    /// </summary>
    internal static class DataValidator
    {
        internal const string PatronFecha = "(20[1-9][0-9])-(0[1-9]|1[0-2])-(0[1-9]|[12][0-9]|3[01])";
        private const string PatronRfcMoral = "[A-Z&Ñ]{3}[0-9]{2}(0[1-9]|1[012])(0[1-9]|[12][0-9]|3[01])[A-Z0-9]{2}[0-9A]";
        private const string PatronUuid = "[a-f0-9A-F]{8}-[a-f0-9A-F]{4}-[a-f0-9A-F]{4}-[a-f0-9A-F]{4}-[a-f0-9A-F]{12}";

        private static readonly Regex rfc = Patron("[A-Z&Ñ]{3,4}[0-9]{2}(0[1-9]|1[012])(0[1-9]|[12][0-9]|3[01])[A-Z0-9]{2}[0-9A]");
        private static readonly Regex rfcMoral = Patron(PatronRfcMoral);
        private static readonly Regex rfcCtaOrdenante = Patron("XEXX010101000|" + PatronRfcMoral);
        private static readonly Regex curp = Patron("[A-Z][AEIOUX][A-Z]{2}[0-9]{2}(0[1-9]|1[012])(0[1-9]|[12][0-9]|3[01])[MH][A-Z]{2}[BCDFGHJKLMNÑPQRSTVWXYZ]{3}[0-9A-Z][0-9]");
        private static readonly Regex uuid = Patron(PatronUuid);
        private static readonly Regex idDocumento = Patron("(" + PatronUuid + ")|([0-9]{3}-[0-9]{2}-[0-9]{9})");
        private static readonly Regex codigoPostal = Patron("[0-9]{5}");
        private static readonly Regex confirmacion = Patron("[0-9a-zA-Z]{5}");
        private static readonly Regex cuentaPredial33 = Patron("[0-9]{1,150}");
        private static readonly Regex cuentaPredial40 = Patron("[0-9a-zA-Z]{1,150}");
        private static readonly Regex numeroPedimento = Patron("[0-9]{2}  [0-9]{2}  [0-9]{4}  [0-9]{7}");
        private static readonly Regex importe = Patron("[0-9]{1,18}(\\.[0-9]{1,6})?");
        private static readonly Regex monto = Patron("-?[0-9]{1,18}(\\.[0-9]{1,6})?");
        private static readonly Regex cantidadAduana = Patron("[0-9]{1,14}(\\.[0-9]{1,3})?");
        private static readonly Regex numero = Patron("[0-9]+");
        private static readonly Regex numParcialidad = Patron("[1-9][0-9]{0,2}");
        private static readonly Regex cuentaBancaria = Patron("[A-Z0-9_]{10,50}");
        private static readonly Regex antiguedadSemanas = Patron("P(([1-9][0-9]{0,3})|0)W");
        private static readonly Regex antiguedadFecha = Patron("P([1-9][0-9]?Y)?(([1-9]|1[012])M)?(0|[1-9]|[12][0-9]|3[01])D");
        private static readonly Regex fechaHora = Patron(PatronFecha + "T(([01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9])");

        internal static Regex Patron(string patron)
        {
            return new Regex("\\A(" + patron + ")\\z", RegexOptions.CultureInvariant);
        }

        private static bool Cumple(Regex patron, string valor)
        {
            return valor != null && patron.IsMatch(valor);
        }

        /// <summary>Texto del SAT sin el carácter |, de 1 a largo caracteres ([^|]{1,largo}).</summary>
        private static bool EsTexto(string valor, int largo)
        {
            return !string.IsNullOrEmpty(valor) && valor.Length <= largo && valor.IndexOf('|') < 0;
        }

        /// <summary>RFC de persona física o moral, incluidos los genéricos (t_RFC).</summary>
        public static bool IsValidRfc(string valor)
        {
            return Cumple(rfc, valor);
        }

        /// <summary>RFC de persona moral (t_RFC_PM): RfcEmisorCtaBen de Pagos.</summary>
        public static bool IsValidBeneficiaryRfc(string valor)
        {
            return Cumple(rfcMoral, valor);
        }

        /// <summary>RfcEmisorCtaOrd de Pagos: RFC de persona moral o el genérico extranjero.</summary>
        public static bool IsValidOrderingRfc(string valor)
        {
            return Cumple(rfcCtaOrdenante, valor);
        }

        public static bool IsValidCurp(string valor)
        {
            return Cumple(curp, valor);
        }

        public static bool IsValidUuid(string valor)
        {
            return Cumple(uuid, valor);
        }

        /// <summary>IdDocumento de Pagos 2.0: UUID o folio de otro documento (###-##-#########).</summary>
        public static bool IsValidDocumentId(string valor)
        {
            return Cumple(idDocumento, valor);
        }

        public static bool IsValidPostalCode(string valor)
        {
            return Cumple(codigoPostal, valor);
        }

        public static bool IsValidSerie(string valor)
        {
            return EsTexto(valor, 25);
        }

        public static bool IsValidFolio(string valor)
        {
            return EsTexto(valor, 40);
        }

        public static bool IsValidCondicionesDePago(string valor)
        {
            return EsTexto(valor, 1000);
        }

        public static bool IsValidConfirmacion(string valor)
        {
            return Cumple(confirmacion, valor);
        }

        /// <summary>Nombre o razón social (Emisor, Receptor, ACuentaTerceros).</summary>
        public static bool IsValidName(string valor)
        {
            return EsTexto(valor, 254);
        }

        public static bool IsValidNoIdentificacion(string valor)
        {
            return EsTexto(valor, 100);
        }

        public static bool IsValidUnidad(string valor)
        {
            return EsTexto(valor, 20);
        }

        public static bool IsValidDescripcion(string valor)
        {
            return EsTexto(valor, 1000);
        }

        /// <summary>Número de cuenta predial del CFDI 3.3 (sólo dígitos).</summary>
        public static bool IsValidCuentaPredial(string valor)
        {
            return Cumple(cuentaPredial33, valor);
        }

        /// <summary>Número de cuenta predial del CFDI 4.0 (alfanumérico).</summary>
        public static bool IsValidPredialNumber(string valor)
        {
            return Cumple(cuentaPredial40, valor);
        }

        public static bool IsValidNumeroPedimento(string valor)
        {
            return Cumple(numeroPedimento, valor);
        }

        /// <summary>Importe del SAT (t_Importe): sin signo, hasta 18 enteros y 6 decimales.</summary>
        public static bool IsValidDecimal(string valor)
        {
            return Cumple(importe, valor);
        }

        /// <summary>Monto decimal (con signo) de hasta 6 decimales.</summary>
        public static bool IsValidAmount(string valor)
        {
            return Cumple(monto, valor);
        }

        /// <summary>CantidadAduana de Comercio Exterior: hasta 14 enteros y 3 decimales.</summary>
        public static bool IsQuantity(string valor)
        {
            return Cumple(cantidadAduana, valor);
        }

        public static bool IsNumber(string valor)
        {
            return Cumple(numero, valor);
        }

        /// <summary>NumParcialidad de Pagos: entero de 1 a 999.</summary>
        public static bool IsValidInstallmentNumber(string valor)
        {
            return Cumple(numParcialidad, valor);
        }

        public static bool IsValidOperationNumber(string valor)
        {
            return EsTexto(valor, 100);
        }

        public static bool IsValidForeignBankName(string valor)
        {
            return EsTexto(valor, 300);
        }

        /// <summary>Cuenta bancaria de Pagos (CtaOrdenante, CtaBeneficiario).</summary>
        public static bool IsValidOrderingAccount(string valor)
        {
            return Cumple(cuentaBancaria, valor);
        }

        /// <summary>Antigüedad de Nómina en semanas: P#W.</summary>
        public static bool IsWeekDuration(string valor)
        {
            return Cumple(antiguedadSemanas, valor);
        }

        /// <summary>Antigüedad de Nómina en años, meses y días: P#Y#M#D.</summary>
        public static bool IsDateDuration(string valor)
        {
            return Cumple(antiguedadFecha, valor);
        }

        /// <summary>Fecha y hora local del SAT (t_FechaH): yyyy-MM-ddTHH:mm:ss, y que la fecha exista.</summary>
        public static bool IsValidTimestamp(string valor)
        {
            DateTime resultado;
            return Cumple(fechaHora, valor)
                && DateTime.TryParseExact(valor, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out resultado);
        }

        /// <summary>Número de decimales escritos en el valor.</summary>
        public static int CountDecimals(string valor)
        {
            if (string.IsNullOrEmpty(valor))
                return 0;
            int punto = valor.IndexOf('.');
            return punto < 0 ? 0 : valor.Length - punto - 1;
        }
    }
}
