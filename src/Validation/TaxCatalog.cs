/*
 * Answers catalog questions for comprobante validation by turning each one into a parameterized
 * SQL scalar query run through CatalogRepository. Most queries count rows whose validity window
 * contains the validation date set in the constructor. Catalog-key checks go through
 * catalogTables, which maps a CatalogField33 member to a table whose key column has the same name.
 * Address checks and the NumRegIdTrib pattern check are handed to the repository unchanged. The
 * constructor fills catalogTables before any lookup can run, and IsValidAt and TryGetRateForDate
 * are the only lookups that take their own date instead of validationDate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace Validation
{
    internal sealed class TaxCatalog
    {
        /// <summary>
        /// Keys of catalogTables; a member absent from the map would make RecordExists and Contains
        /// return false without querying. Several members resolve to the same table, for example
        /// Table11 and Code both to c_Pais, and some SAT_ members repeat the table of an earlier
        /// member.
        /// </summary>
        public enum CatalogField33
        {
            FormaPago,
            Table02,
            TipoDeComprobante,
            MetodoPago,
            Table06,
            TipoRelacion,
            Table10,
            UsoCFDI,
            Table11,
            ClaveProdServ,
            ClaveUnidad,
            Impuesto,
            TipoFactor,
            TipoCadenaPago,
            Code,
            Primary,
            Secondary,
            Bank,
            ContractType,
            DeductionType,
            IncapacityType,
            JobRiskType,
            OtherPaymentType,
            OvertimeType,
            PaymentFrequency,
            PerceptionType,
            RegimeType,
            ResourceOrigin,
            WorkdayType,
            Currency,
            TaxType,
            TaxName,
            Unit,
            SAT_c_CveRetenc,
            SAT_c_Periodicidad_Servicio,
            SAT_c_FormaPago,
            SAT_c_Tipo_De_Servicio,
            SAT_c_Sub_Tipo_De_Servicio,
            SAT_c_EntidadDondePaga
        }
        /// <summary>
        /// Complemento que exige una ClaveProdServ; sus valores son los de CatalogRepository.ResolvedKind.
        /// </summary>
        public enum cfdiComplementos
        {
            Aerolineas = 2,
            Donatarias = 3,
            Nomina = 4,
            InstitucionesEducativasPrivadas = 5,
            ObrasDeArteYAntiguedades = 6
        }
        /// <summary>
        /// Table name per catalog field. The same string is spliced into the SQL as both the table
        /// and its key column, so every name here must be a table whose key column carries the
        /// table's own name.
        /// </summary>
        private Dictionary<CatalogField33, string> catalogTables;
        // Las consultas van por CatalogRepository, que lee además los catálogos de domicilios (estados, municipios, localidades, colonias y códigos postales).
        private CatalogRepository repositorio;
        /// <summary>
        /// Holds today's date until the constructor replaces it with pFechaValidar; queries pass
        /// only its Date part to compare against fecha_inicio_de_vigencia and
        /// fecha_fin_de_vigencia.
        /// </summary>
        private DateTime validationDate = DateTime.Now.Date;
        public TaxCatalog(string connectionStr, DateTime pFechaValidar)
        {
            repositorio = new CatalogRepository(connectionStr, pFechaValidar);
            validationDate = pFechaValidar;
            // This must run in the constructor, because every catalog lookup reads catalogTables
            // and would throw NullReferenceException while it is null.
            LoadCatalogTables();
        }
        private void LoadCatalogTables()
        {
            // Dictionary.Add throws on a duplicate key, so each enum member can appear only once,
            // while the same table name may repeat across members.
            catalogTables = new Dictionary<CatalogField33, string>();
            catalogTables.Add(CatalogField33.FormaPago, "c_FormaPago");
            catalogTables.Add(CatalogField33.Table02, "c_Moneda");
            catalogTables.Add(CatalogField33.TipoDeComprobante, "c_TipoDeComprobante");
            catalogTables.Add(CatalogField33.MetodoPago, "c_MetodoPago");
            catalogTables.Add(CatalogField33.Table06, "c_CodigoPostal");
            catalogTables.Add(CatalogField33.TipoRelacion, "c_TipoRelacion");
            catalogTables.Add(CatalogField33.Table10, "c_RegimenFiscal");
            catalogTables.Add(CatalogField33.UsoCFDI, "c_UsoCFDI");
            catalogTables.Add(CatalogField33.Table11, "c_Pais");
            catalogTables.Add(CatalogField33.ClaveProdServ, "c_ClaveProdServ");
            catalogTables.Add(CatalogField33.ClaveUnidad, "c_ClaveUnidad");
            catalogTables.Add(CatalogField33.Impuesto, "c_Impuesto");
            catalogTables.Add(CatalogField33.TipoFactor, "c_TipoFactor");
            catalogTables.Add(CatalogField33.TipoCadenaPago, "c_TipoCadenaPago");
            catalogTables.Add(CatalogField33.Code, "c_Pais");
            catalogTables.Add(CatalogField33.Primary, "c_INCOTERM");
            catalogTables.Add(CatalogField33.Secondary, "c_UnidadAduana");
            catalogTables.Add(CatalogField33.Bank, "c_Banco");
            catalogTables.Add(CatalogField33.ContractType, "c_TipoContrato");
            catalogTables.Add(CatalogField33.DeductionType, "c_TipoDeduccion");
            catalogTables.Add(CatalogField33.IncapacityType, "c_TipoIncapacidad");
            catalogTables.Add(CatalogField33.JobRiskType, "c_RiesgoPuesto");
            catalogTables.Add(CatalogField33.OtherPaymentType, "c_TipoOtroPago");
            catalogTables.Add(CatalogField33.OvertimeType, "c_TipoHoras");
            catalogTables.Add(CatalogField33.PaymentFrequency, "c_PeriodicidadPago");
            catalogTables.Add(CatalogField33.PerceptionType, "c_TipoPercepcion");
            catalogTables.Add(CatalogField33.RegimeType, "c_TipoRegimen");
            catalogTables.Add(CatalogField33.ResourceOrigin, "c_OrigenRecurso");
            catalogTables.Add(CatalogField33.WorkdayType, "c_TipoJornada");
            catalogTables.Add(CatalogField33.Currency, "c_PeriodicidadServicio");
            catalogTables.Add(CatalogField33.TaxType, "c_FormaPagoServ");
            catalogTables.Add(CatalogField33.TaxName, "c_TipoDeServ");
            catalogTables.Add(CatalogField33.Unit, "c_EntidadesFederativas");
            catalogTables.Add(CatalogField33.SAT_c_CveRetenc, "c_CveRetenc");
            catalogTables.Add(CatalogField33.SAT_c_Periodicidad_Servicio, "c_PeriodicidadServicio");
            catalogTables.Add(CatalogField33.SAT_c_FormaPago, "c_FormaPagoServ");
            catalogTables.Add(CatalogField33.SAT_c_Tipo_De_Servicio, "c_TipoDeServ");
            catalogTables.Add(CatalogField33.SAT_c_Sub_Tipo_De_Servicio, "c_SubTipoServ");
            catalogTables.Add(CatalogField33.SAT_c_EntidadDondePaga, "c_EntidadesFederativas");
        }
        /// <summary>
        /// Counts the rows of the mapped table whose key equals claveAValidar and whose validity
        /// window contains validationDate. A null fecha_fin_de_vigencia leaves the window open.
        /// Example: a key valid since an earlier day with no end date passes, while the same key
        /// with an end date before validationDate fails.
        /// </summary>
        public bool RecordExists(CatalogField33 enumCatalog, string claveAValidar)
        {
            string tableName = null;
            if (!catalogTables.TryGetValue(enumCatalog, out tableName))
            {
                return false;
            }
            // {0} is filled twice, as the table name and as the key column; the key and the date
            // travel as parameters rather than as text.
            string query = string.Format(
                "SELECT COUNT(*) FROM {0} WHERE {0} = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);",
                tableName);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                 {
                                                     new MySqlParameter("?clave", claveAValidar),
                                                     new MySqlParameter("?Fecha", validationDate.Date)
                                                 };
            object result = repositorio.ExecuteScalar(query, CommandType.Text, parameters);
            // A null scalar is read as not found; otherwise any count above zero means the key is
            // current on validationDate.
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Works like RecordExists but without the validity-window filter, so a key that has
        /// expired or has not started yet still counts as present.
        /// </summary>
        public bool Contains(CatalogField33 enumCatalog, string claveAValidar)
        {
            string tableName = null;
            if (!catalogTables.TryGetValue(enumCatalog, out tableName))
            {
                return false;
            }
            string query = string.Format("SELECT COUNT(*) FROM {0} WHERE {0} = ?clave;", tableName);
            object result = repositorio.ExecuteScalar(query, CommandType.Text, new MySqlParameter[] { new MySqlParameter("?clave", claveAValidar) });
            return result != null && Convert.ToInt16(result) > 0;
        }

        /// <summary>
        /// This and the next four address checks pass their arguments unchanged to
        /// CatalogRepository and return its answer.
        /// </summary>
        public bool ColoniaExists(string colonia, string codigoPostal)
        {
            return repositorio.ColoniaExists(colonia, codigoPostal);
        }

        public bool MunicipioExists(string municipio, string estado)
        {
            return repositorio.MunicipioExists(municipio, estado);
        }

        public bool LocalidadExists(string localidad, string estado)
        {
            return repositorio.LocalidadExists(localidad, estado);
        }

        public bool EstadoExists(string estado, string pais)
        {
            return repositorio.EstadoExists(estado, pais);
        }

        public bool CodigoPostalExists(string codigoPostal, string estado, string localidad, string municipio)
        {
            return repositorio.CodigoPostalExists(codigoPostal, estado, localidad, municipio);
        }

        // Carta Porte: la columna Contenedor del catálogo c_TipoDeServicio ("1" si el servicio ferroviario lleva contenedores).
        public string GetContenedor(string clave)
        {
            // The table here is fixed in the query rather than taken from catalogTables, and the
            // same validity window on validationDate applies.
            string query = "SELECT contenedor FROM c_TipoDeServicio WHERE c_TipoDeServicio = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            object result = repositorio.ExecuteScalar(query, CommandType.Text, new MySqlParameter[] { new MySqlParameter("?clave", clave), new MySqlParameter("?Fecha", validationDate.Date) });
            // A missing row or a NULL column gives an empty string. Otherwise the value is read as
            // an integer and rendered again as text, so a stored 1 comes back as "1".
            return result == null || result is DBNull ? "" : Convert.ToInt32(result).ToString();
        }

        // Registro de identidad tributaria: si el país del catálogo c_Pais tiene validación ('Lista del SAT'),
        // el NumRegIdTrib debe estar en la lista de contribuyentes de ese país.
        public bool IsCodeValid(string numRegIdTrib, string pais)
        {
            // The first query reads the country's validation setting, as current on
            // validationDate.
            object validacion = repositorio.ExecuteScalar(
                "SELECT validacion_del_reg_identidad_tributaria FROM c_Pais WHERE c_Pais = ?pais AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);",
                CommandType.Text,
                new MySqlParameter[] { new MySqlParameter("?pais", pais), new MySqlParameter("?Fecha", validationDate.Date) });
            // A missing row, or a NULL or blank setting, means no list applies, so any
            // NumRegIdTrib is accepted, including one for a country code with no current row.
            if (validacion == null || validacion == DBNull.Value || string.IsNullOrEmpty(validacion.ToString().Trim()))
            {
                return true;
            }
            // The second query requires the ID to be listed under that country; this lookup has no
            // date filter.
            object result = repositorio.ExecuteScalar(
                "SELECT COUNT(*) FROM lista_reg_identidad_tributaria WHERE num_reg_id_trib = ?numRegIdTrib AND c_Pais = ?pais;",
                CommandType.Text,
                new MySqlParameter[] { new MySqlParameter("?numRegIdTrib", numRegIdTrib), new MySqlParameter("?pais", pais) });
            return result != null && Convert.ToInt16(result) > 0;
        }

        public bool MatchesPattern(string numRegIdTrib, string pais, ref string patron)
        {
            // patron goes by reference, so whatever the repository puts in it reaches the caller.
            return repositorio.MatchesPattern(numRegIdTrib, pais, ref patron);
        }

        // Código postal extranjero: el patrón de la columna formato_de_codigo_postal de c_Pais; sin patrón, cualquiera.
        public bool MatchesRule(string codigoPostal, string pais, ref string patron)
        {
            object result = repositorio.ExecuteScalar(
                "SELECT formato_de_codigo_postal FROM c_Pais WHERE c_Pais = ?pais AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);",
                CommandType.Text,
                new MySqlParameter[] { new MySqlParameter("?pais", pais), new MySqlParameter("?Fecha", validationDate.Date) });
            // patron is always written, so the caller sees the pattern actually used, or "" when
            // the country has no pattern or no current row.
            patron = (result == null || result == DBNull.Value) ? "" : result.ToString().Trim();
            if (patron == "")
            {
                // With no pattern, any postal code passes, including a null one.
                return true;
            }
            // Wrapping the pattern in ^( )$ forces a whole-string match even when the stored
            // pattern has alternatives. For example, [0-9]{5}|[A-Z]{3} becomes
            // ^([0-9]{5}|[A-Z]{3})$, so 12345 passes and 123456 fails. A null code is tested as
            // empty text.
            return Regex.IsMatch(codigoPostal ?? "", "^(" + patron + ")$");
        }

        /// <summary>
        /// Checks a tariff fraction against the caller's date rather than validationDate, using
        /// only that date's Date part.
        /// </summary>
        public bool IsValidAt(string fraccionArancelaria, DateTime fecha)
        {
            object result = repositorio.ExecuteScalar(
                "SELECT COUNT(*) FROM c_FraccionArancelaria WHERE c_FraccionArancelaria = ?fraccion AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);",
                CommandType.Text,
                new MySqlParameter[] { new MySqlParameter("?fraccion", fraccionArancelaria), new MySqlParameter("?Fecha", fecha.Date) });
            return result != null && Convert.ToInt16(result) > 0;
        }

        // La unidad de medida de la tarifa (clave de c_UnidadAduana) que el catálogo c_FraccionArancelaria da a la fracción.
        public bool IsCompatible(string unidadAduana, string fraccionArancelaria)
        {
            // A row must hold both the fraction and the given unidad_de_medida and be current on
            // validationDate, so a fraction that is valid only with another unit gives false.
            object result = repositorio.ExecuteScalar(
                "SELECT COUNT(*) FROM c_FraccionArancelaria WHERE c_FraccionArancelaria = ?fraccion AND unidad_de_medida = ?unidad AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);",
                CommandType.Text,
                new MySqlParameter[] { new MySqlParameter("?fraccion", fraccionArancelaria), new MySqlParameter("?unidad", unidadAduana), new MySqlParameter("?Fecha", validationDate.Date) });
            return result != null && Convert.ToInt16(result) > 0;
        }

        public bool HasSubCodes(string tipoDeServ)
        {
            // True when at least one c_SubTipoServ row that is current on validationDate belongs
            // to tipoDeServ.
            const string query = "SELECT COUNT(*) FROM c_SubTipoServ WHERE tipo_de_serv = ?tipo AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            object result = repositorio.ExecuteScalar(query, CommandType.Text, new MySqlParameter[] { new MySqlParameter("?tipo", tipoDeServ), new MySqlParameter("?Fecha", validationDate.Date) });
            return result != null && Convert.ToInt16(result) > 0;
        }

        public bool SubCodeExists(string tipoDeServ, string subTipServ)
        {
            // The subtype must be current and belong to the given type, so a subtype key that is
            // valid only under another type gives false.
            const string query = "SELECT COUNT(*) FROM c_SubTipoServ WHERE c_SubTipoServ = ?clave AND tipo_de_serv = ?tipo AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                 {
                                                     new MySqlParameter("?clave", subTipServ),
                                                     new MySqlParameter("?tipo", tipoDeServ),
                                                     new MySqlParameter("?Fecha", validationDate.Date)
                                                 };
            object result = repositorio.ExecuteScalar(query, CommandType.Text, parameters);
            return result != null && Convert.ToInt16(result) > 0;
        }

        // Tasa de retención del tipo de servicio (impuesto) para la clave de tasa, el ejercicio y el importe base.
        public bool TryGetRate(decimal baseImporte, string clave, int ejercicio, string impuesto, ref decimal tasa)
        {
            // Picks the bracket whose lower limit is at most baseImporte and whose upper limit is
            // at least baseImporte, or null for an open top. Example: with brackets 0–1000 and
            // 1000.01–null, a base of 500 hits the first and a base of 5000 hits the second. No
            // validity-date filter applies here.
            const string query = "SELECT tasa FROM c_TasaRetencionServ WHERE c_TipoDeServ = ?tipo AND clave = ?clave AND ejercicio = ?ejercicio AND limite_inferior <= ?base AND (limite_superior IS NULL OR limite_superior >= ?base) LIMIT 1;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                 {
                                                     new MySqlParameter("?tipo", impuesto),
                                                     new MySqlParameter("?clave", clave),
                                                     new MySqlParameter("?ejercicio", ejercicio),
                                                     new MySqlParameter("?base", baseImporte)
                                                 };
            return LeeTasa(repositorio.ExecuteScalar(query, CommandType.Text, parameters), ref tasa);
        }

        // Tasa de retención del tipo de servicio (impuesto) vigente en la fecha (aaaammdd) para el ejercicio y el importe base.
        public bool TryGetRateForDate(decimal baseImporte, int ejercicio, int fecha, string impuesto, ref decimal tasa)
        {
            // Uses the same bracket search as TryGetRate but without clave, and also checks the
            // rate's validity window against the date built from fecha.
            const string query = "SELECT tasa FROM c_TasaRetencionServ WHERE c_TipoDeServ = ?tipo AND ejercicio = ?ejercicio AND limite_inferior <= ?base AND (limite_superior IS NULL OR limite_superior >= ?base) AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha) LIMIT 1;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                 {
                                                     new MySqlParameter("?tipo", impuesto),
                                                     new MySqlParameter("?ejercicio", ejercicio),
                                                     new MySqlParameter("?base", baseImporte),
                                                     new MySqlParameter("?Fecha", new DateTime(fecha / 10000, fecha / 100 % 100, fecha % 100))
                                                 };
            return LeeTasa(repositorio.ExecuteScalar(query, CommandType.Text, parameters), ref tasa);
        }

        private static bool LeeTasa(object result, ref decimal tasa)
        {
            // No row or a NULL rate gives false and leaves tasa as the caller passed it; otherwise
            // tasa receives the decimal value and true is returned.
            if (result == null || result == DBNull.Value)
                return false;
            tasa = Convert.ToDecimal(result);
            return true;
        }
    }
}
