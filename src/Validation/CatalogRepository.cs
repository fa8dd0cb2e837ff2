/*
 * Checks codes and reads values from catalog tables in a MySQL database, for validating a document
 * against those catalogs as of one fixed date. Each public method builds one SQL statement and
 * binds the caller's codes as parameters. Most methods bind the stored validation date as ?Fecha,
 * so a row counts only when its start date is on or before that date and its end date is NULL or
 * on or after it. Scalar lookups go through ExecuteScalar; methods that need several columns open
 * their own connection and reader. No connection stays open between calls: the shared state is the
 * connection string, the validation date and the catalog map filled in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using MySql.Data.MySqlClient;
using System.Text.RegularExpressions;
using MiteRia.DAL;

namespace Validation
{
    /// <summary>
    /// Each instance is tied to one connection string and one validation date, both set in the
    /// constructor and never changed afterwards, so a different date needs a new instance.
    /// </summary>
    internal sealed class CatalogRepository
    {
        /// <summary>
        /// Picks which Si/No column a lookup tests: Primary selects the "fisica" column and
        /// Secondary selects "moral" in HasCode and ExistsWithKey.
        /// </summary>
        public enum LookupMode
        {
            Primary = 0,
            Secondary = 1
        }
        /// <summary>
        /// Maps each CatalogTable value to the table, key column, description column and
        /// date-filter flag that RecordExists and GetDescription splice into their SQL; it is
        /// filled once by LoadCatalogTables.
        /// </summary>
        private Dictionary<CatalogTable, descripcionTablasCatSAT40> catalogTables;
        /// <summary>
        /// Only serves as the key into catalogTables; the numeric values 0 to 25 carry no meaning
        /// of their own, and which table each member stands for is set only by LoadCatalogTables.
        /// </summary>
        public enum CatalogTable
        {
            Table01 = 0,
            Table02 = 1,
            Table03 = 2,
            Table04 = 3,
            Table05 = 4,
            Table06 = 5,
            Table07 = 6,
            Table08 = 7,
            Table09 = 8,
            Table10 = 9,
            Table11 = 10,
            Table12 = 11,
            Table13 = 12,
            Table14 = 13,
            Table15 = 14,
            Table16 = 15,
            Table17 = 16,
            Table18 = 17,
            Table19 = 18,
            Table20 = 19,
            Table21 = 20,
            Table22 = 21,
            Table23 = 22,
            Table24 = 23,
            Table25 = 24,
            Table26 = 25,
        }

        /// <summary>
        /// Every query opens a new MySqlConnection from this string, so it is the only link between
        /// the methods and the database.
        /// </summary>
        private string connectionString = "";
        /// <summary>
        /// This initializer value is always replaced by the constructor argument; queries bind
        /// validationDate.Date, so any time of day in the argument is dropped.
        /// </summary>
        private DateTime validationDate = DateTime.Now.Date;
        /// <summary>
        /// Rejects a null or empty connection string before storing anything, then stores the date
        /// and builds the catalog map, so a constructed instance is ready for every lookup.
        /// </summary>
        public CatalogRepository(string connectionStr, DateTime pFechaValidar)
        {
            // Only null and "" are rejected here; a non-empty string that cannot connect fails
            // later, on the first Open call.
            if(string.IsNullOrEmpty(connectionStr))
            {
                throw new Exception("Conexion invalida");
            }
            connectionString = connectionStr;
            validationDate = pFechaValidar;
            // RecordExists and GetDescription read catalogTables without a null check, so the map
            // must exist before either can run.
            LoadCatalogTables();
        }
        /// <summary>
        /// Rebuilds the map from scratch; Dictionary.Add would throw on a repeated key, and each
        /// CatalogTable member is added once here.
        /// </summary>
        private void LoadCatalogTables()
        {
            catalogTables =
                new Dictionary<CatalogTable, descripcionTablasCatSAT40>();
            // Every entry repeats the catalog name in its first two arguments and passes
            // "descripcion" third; the last flag decides whether RecordExists adds the date
            // filter.
            catalogTables.Add(CatalogTable.Table01,
                new descripcionTablasCatSAT40("c_FormaPago", "c_FormaPago", "descripcion", true));
            catalogTables.Add(CatalogTable.Table02,
                new descripcionTablasCatSAT40("c_Moneda", "c_Moneda", "descripcion", true));
            catalogTables.Add(CatalogTable.Table03,
                new descripcionTablasCatSAT40("c_TipoDeComprobante", "c_TipoDeComprobante", "descripcion", true));
            catalogTables.Add(CatalogTable.Table04,
                new descripcionTablasCatSAT40("c_Exportacion", "c_Exportacion", "descripcion", true));
            catalogTables.Add(CatalogTable.Table05,
                new descripcionTablasCatSAT40("c_MetodoPago", "c_MetodoPago", "descripcion",
                                              true));
            catalogTables.Add(CatalogTable.Table06,
                new descripcionTablasCatSAT40("c_CodigoPostal", "c_CodigoPostal", "descripcion", true));
            catalogTables.Add(CatalogTable.Table07,
                new descripcionTablasCatSAT40("c_Periodicidad", "c_Periodicidad", "descripcion", true));
            catalogTables.Add(CatalogTable.Table08,
                new descripcionTablasCatSAT40("c_Meses", "c_Meses", "descripcion", true));
            catalogTables.Add(CatalogTable.Table09,
                new descripcionTablasCatSAT40("c_TipoRelacion", "c_TipoRelacion", "descripcion", true));
            catalogTables.Add(CatalogTable.Table10,
                new descripcionTablasCatSAT40("c_RegimenFiscal", "c_RegimenFiscal", "descripcion", true));
            catalogTables.Add(CatalogTable.Table11,
                new descripcionTablasCatSAT40("c_Pais", "c_Pais", "descripcion", true));
            catalogTables.Add(CatalogTable.Table12,
                new descripcionTablasCatSAT40("c_UsoCFDI", "c_UsoCFDI", "descripcion", true));
            catalogTables.Add(CatalogTable.Table13,
                new descripcionTablasCatSAT40("c_ClaveProdServ", "c_ClaveProdServ", "descripcion", true));
            catalogTables.Add(CatalogTable.Table14,
                new descripcionTablasCatSAT40("c_ClaveUnidad", "c_ClaveUnidad", "descripcion", true));
            catalogTables.Add(CatalogTable.Table15,
                new descripcionTablasCatSAT40("c_ObjetoImp", "c_ObjetoImp", "descripcion", true));
            // c_Impuesto is the only entry with the flag set to false, so RecordExists checks its
            // codes without the validity-date clause and binds only ?clave.
            catalogTables.Add(CatalogTable.Table16,
                new descripcionTablasCatSAT40("c_Impuesto", "c_Impuesto", "descripcion", false));
            catalogTables.Add(CatalogTable.Table17,
                new descripcionTablasCatSAT40("c_TipoFactor", "c_TipoFactor", "descripcion", true));
            catalogTables.Add(CatalogTable.Table18,
                new descripcionTablasCatSAT40("c_Aduana", "c_Aduana", "descripcion", true));
            catalogTables.Add(CatalogTable.Table19,
                new descripcionTablasCatSAT40("c_PatenteAduanal", "c_PatenteAduanal", "descripcion", true));
            catalogTables.Add(CatalogTable.Table20,
                new descripcionTablasCatSAT40("c_TasaOCuota", "c_TasaOCuota", "descripcion", true));
            catalogTables.Add(CatalogTable.Table21,
                new descripcionTablasCatSAT40("c_TipoPersona", "c_TipoPersona", "descripcion", true));
            catalogTables.Add(CatalogTable.Table22,
                new descripcionTablasCatSAT40("c_ClaveProdServ", "c_ClaveProdServ", "descripcion", true));
            catalogTables.Add(CatalogTable.Table23,
                new descripcionTablasCatSAT40("c_CveRetenc", "c_CveRetenc", "descripcion", true));
            catalogTables.Add(CatalogTable.Table24,
                new descripcionTablasCatSAT40("c_Periodo", "c_Periodo", "descripcion", true));
            catalogTables.Add(CatalogTable.Table25,
                new descripcionTablasCatSAT40("c_Ejercicio", "c_Ejercicio", "descripcion", true));
            catalogTables.Add(CatalogTable.Table26,
                new descripcionTablasCatSAT40("c_TipoPagoRet", "c_TipoPagoRet", "descripcion", true));
        }
        /// <summary>
        /// Returns true when at least one row of the mapped table has the given key and, for
        /// date-filtered catalogs, is valid on the validation date; false for an unmapped enum
        /// value or a zero count.
        /// </summary>
        public bool RecordExists(CatalogTable enumCatalog,
                                                   string claveAValidar)
        {
            descripcionTablasCatSAT40 recordTablaCatSAT = null;
            // An enum value missing from the map gives false without touching the database.
            if (!catalogTables.TryGetValue(enumCatalog, out recordTablaCatSAT))
            {
                return false;
            }
            // {0} and {1} take the table and key column from the map, and {2} takes the optional
            // date clause, which goes before the closing semicolon.
            const string queryTemplate = "SELECT COUNT(*) FROM {0} WHERE {1} = ?clave{2};";

            string tableName = recordTablaCatSAT.tableName;
            string keyField = recordTablaCatSAT.keyField;
            bool checkValidity = recordTablaCatSAT.checkValidity;
            string validity = string.Empty;
            if (checkValidity)
            {
                // The clause keeps rows whose start date is on or before ?Fecha and whose end date
                // is NULL or on or after ?Fecha, so an open-ended row stays valid.
                validity = " AND fecha_inicio_de_vigencia <= ?Fecha and (fecha_fin_de_vigencia is null or fecha_fin_de_vigencia >= ?Fecha)";
            }
            // For Table02 and key "MXN" the result is SELECT COUNT(*) FROM c_Moneda WHERE c_Moneda
            // = ?clave plus the date clause; for Table16 the query ends right after ?clave.
            string query = string.Format(queryTemplate, tableName, keyField, validity);
            MySqlParameter[] parameters;
            // The parameter list has to match the placeholders: ?Fecha is bound only when the date
            // clause is present.
            if (checkValidity)
            {
                parameters = new MySqlParameter[]
                                                     {
                                                         new MySqlParameter("?clave", claveAValidar),
                                                         new MySqlParameter("?Fecha", validationDate.Date)
                                                     };
            }
            else
            { 
                parameters = new MySqlParameter[]
                                                      {
                                                          new MySqlParameter("?clave", claveAValidar)
                                                      };

            }
            object result = ExecuteScalar(query, CommandType.Text,
                                                                                          parameters);
            // COUNT(*) always returns one row, so the null branch covers only a missing result
            // from ExecuteScalar.
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Reads the description column of the row matching the key in the mapped table, with no
        /// validity-date filter; it returns "" for an unmapped enum value, no row, a NULL or an
        /// empty description.
        /// </summary>
        public string GetDescription(CatalogTable enumCatalog,
                                                         string claveAValidar)
        {
            descripcionTablasCatSAT40 recordTablaCatSAT = null;
            if (!catalogTables.TryGetValue(enumCatalog, out recordTablaCatSAT))
            {
                return "";
            }
            string regresar = "";
            // Unlike RecordExists, this ignores the catalog's date flag, so it can return the
            // description of a row that has expired.
            string commandStr = string.Format("SELECT {0} FROM {1} WHERE {2} = ?clave;",
                                              recordTablaCatSAT.descriptionField,
                                              recordTablaCatSAT.tableName, recordTablaCatSAT.keyField);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                     {
                                                                         new MySqlParameter("?clave", claveAValidar),
                                                                     };
            object result = ExecuteScalar(commandStr, CommandType.Text,
                                                                                          parameters);
            // ExecuteScalar returns null when there is no row and DBNull when the column is NULL;
            // both, and an empty string, leave regresar as "".
            if ((result != null) && (!(result is DBNull)) &&
                (!string.IsNullOrEmpty(result.ToString())))
            {
                regresar = result.ToString();
            }
            return regresar;
        }
        /// <summary>
        /// Returns the decimales column of the currency row valid on the validation date, or -1
        /// when no valid row exists, so callers can tell "no currency" apart from zero decimals.
        /// </summary>
        public short GetCurrencyDecimals(string recordCode)
        {
            const string query =
                "SELECT decimales AS cantidad FROM c_Moneda WHERE c_Moneda = ?code AND ( fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha));";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?code", recordCode),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result == null)
            {
                // -1 is the sentinel for a missing or out-of-date currency code.
                return -1;
            }
            return Convert.ToInt16(result);
        }
        /// <summary>
        /// Looks up a currency's base value and variation percentage for the validation date and
        /// derives an upper bound into suma and a lower bound into tipoCambio; it returns the base
        /// value, or 0 when no valid row exists.
        /// </summary>
        public decimal GetExchangeRate(string moneda, ref decimal suma, ref decimal tipoCambio)
        {
            // Both ref outputs are reset first, so a caller sees 0 and 0 when the currency has no
            // valid row.
            tipoCambio = 0;
            suma = 0;
            decimal baseValue = 0;
            decimal percentage = 0;
            bool found = false;
            // The aliases do not match the column names: tipo_cambio is read through the alias
            // suma_valor and porcentaje_variacion through the alias tipo_cambio.
            string query = "SELECT tipo_cambio AS suma_valor, porcentaje_variacion AS tipo_cambio FROM c_Moneda WHERE c_Moneda = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?clave", moneda),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            // Only the first matching row is read; any further valid rows for the
                            // same code are ignored.
                            reader.Read();
                            baseValue = reader.GetDecimal("suma_valor");

                            percentage =
                                reader.GetDecimal("tipo_cambio");
                            found = true;
                        }
                    }
                }
            }
            // With a base value of 20 and a percentage of 35, suma = 20 × 1.35 = 27 and tipoCambio
            // = 20 × 0.65 = 13.
            if (found)
            {
                suma =
                    baseValue*
                    (decimal.One + percentage/Convert.ToDecimal(100));
                tipoCambio = baseValue*
                       (decimal.One - percentage/Convert.ToDecimal(100));
                // The lower bound is clamped at zero: with a base of 20 and a percentage of 150,
                // 20 × (1 − 1.5) = −10 becomes 0.
                if (tipoCambio < decimal.Zero)
                {
                    tipoCambio = decimal.Zero;
                }
            }

            // The returned base value is the raw column value; suma and tipoCambio are the derived
            // bounds.
            return baseValue;
        }
        /// <summary>
        /// Reads the maximum-amount columns of the voucher-type row valid on the validation date;
        /// it returns valor_maximo and sets the two ref outputs, leaving all three at 0 when no row
        /// matches.
        /// </summary>
        public decimal GetMaxAmounts(string tipoDeComprobante, ref decimal valorMaximoNs, ref decimal valorMaximoNds)
        {
            decimal baseValue = 0;
            valorMaximoNs = 0;
            valorMaximoNds = 0;
            // The aliases are reused names: valor_maximo_ns is read as tipo_cambio and
            // valor_maximo_nds as moneda.
            const string query = "SELECT valor_maximo AS suma_valor, valor_maximo_ns AS tipo_cambio, valor_maximo_nds AS moneda FROM c_TipoDeComprobante WHERE c_TipoDeComprobante = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("?clave", tipoDeComprobante),
                new MySqlParameter("?Fecha",validationDate.Date)
            };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            baseValue = reader.GetDecimal("suma_valor");

                            // A NULL in either optional maximum column becomes 0, so a missing
                            // limit and a zero limit look the same to the caller.
                            valorMaximoNs = (Convert.IsDBNull(reader["tipo_cambio"])
                                              ? 0
                                              : reader.GetDecimal("tipo_cambio"));

                            valorMaximoNds = (Convert.IsDBNull(reader["moneda"])
                                        ? 0
                                        : reader.GetDecimal("moneda"));
                        }
                    }
                }
            }
            // Returns the first row's valor_maximo; the ref outputs were reset to 0 at the start,
            // so they stay 0 when there is no row.
            return baseValue;
        }
        /// <summary>
        /// True when the postal code has a row whose estimulo_franja_fronteriza equals 1; this
        /// query has no validity-date filter.
        /// </summary>
        public bool IsBorderZonePostalCode(string codigoPostal)
        {
            string query =
                "SELECT COUNT(*) AS cantidad FROM c_CodigoPostal WHERE c_CodigoPostal = ?patente AND estimulo_franja_fronteriza = 1;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?patente", codigoPostal)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts rows of c_RegimenFiscal valid on the validation date with the given code and 'Si'
        /// in the fisica or moral column that tipoPersona selects; true when the count is positive.
        /// </summary>
        public bool HasCode(string regimenFiscal, LookupMode tipoPersona)
        {
            const string queryTemplate = "SELECT COUNT(*) AS cantidad FROM c_RegimenFiscal WHERE c_RegimenFiscal = ?codigo AND {0} = 'Si' AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha);";
            string column = "";
            // The column name is spliced into the SQL text, so it comes only from this fixed pair
            // of literals, never from caller input.
            switch (tipoPersona)
            {
                case LookupMode.Primary:
                    {
                        column = "fisica";
                    }
                    break;
                case LookupMode.Secondary:
                    {
                        column = "moral";
                    }
                    break;
            }
            string query = string.Format(queryTemplate, column);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?codigo", regimenFiscal),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Fetches a stored pattern for the key and checks value against it; pattern receives the
        /// fetched text, or "" when there is none, and in that case the method returns true.
        /// </summary>
        public bool MatchesPattern(string value, string clave, ref string pattern)
        {
            string found = "";
            // The SQL text comes from StringTable.GetString2(77044) and must use the ?clave and
            // ?Fecha placeholders bound below.
            string query = StringTable.GetString2(77044);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?clave", clave),
                                                                       new MySqlParameter("?Fecha", validationDate.Date)
                                                                   };
            object result = ExecuteScalar(query, CommandType.Text, parameters);
            // A NULL, a missing row and a whitespace-only value all count as "no pattern"; a
            // non-blank value is kept as is, without trimming.
            if ((result == null) || (result == DBNull.Value) || string.IsNullOrEmpty(result.ToString().Trim()))
            {
                found = "";
            }
            else
            {
                found = result.ToString();
            }
            pattern = found;
            // No stored pattern means nothing constrains the value, so it passes.
            if (found == "")
            {
                return true;
            }
            // The stored pattern is placed into the format text from StringTable.GetString2(77420)
            // before matching, so the final regex is that wrapper around the stored pattern.
            return Regex.IsMatch(value, string.Format(StringTable.GetString2(77420), found));
        }
        /// <summary>
        /// Counts rows using a query template that takes a person-type column name and caller-built
        /// extra text, binding ?codigo and ?Fecha; true when the count is positive.
        /// </summary>
        public bool ExistsWithKey(string usoCfdi, LookupMode tipoPersona, string filter)
        {
            string queryTemplate = StringTable.GetString2(77431);
            string column;
            // Unlike HasCode, every value other than Primary selects "moral".
            if (tipoPersona == LookupMode.Primary)
            {
                column = "fisica";
            }
            else
            {
                column = "moral";
            }
            // filter is inserted into the SQL text itself, not bound, so callers must pass
            // ready-made SQL text, or an empty string, in the form the template expects.
            string query = string.Format(queryTemplate, column, filter);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?codigo", usoCfdi),
                                                                       new MySqlParameter("?Fecha", validationDate.Date)
                                                                   };
            object result = ExecuteScalar(query, CommandType.Text, parameters);
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Counts rows for the product key using the query from StringTable.GetString2(79331); only
        /// ?clave is bound, so that query must not use ?Fecha.
        /// </summary>
        public bool IsBorderZoneProduct(string clave)
        {
            string query = StringTable.GetString2(79331);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?clave", clave)
                                                                   };
            object result = ExecuteScalar(query, CommandType.Text, parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks in c_Impuesto, for the validation date, whether the tax code has 'Si' in the
        /// Traslado column (Segment.Start) or the Retencion column (Segment.End).
        /// </summary>
        public bool HasSegment(string impCodigo, Segment enumImpTR)
        {
            const string queryTemplate = "SELECT COUNT(*) AS cantidad FROM c_Impuesto WHERE c_Impuesto = ?codigo AND {0} = 'Si' AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha);";
            string column = "";
            // As in HasCode, the column name is fixed text chosen by the enum and spliced into the
            // query.
            switch (enumImpTR)
            {
                case Segment.Start:
                    {
                        column = "Traslado";
                    }
                    break;
                case Segment.End:
                    {
                        column = "Retencion";
                    }
                    break;
            }
            string query = string.Format(queryTemplate, column);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?codigo", impCodigo),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                if (Convert.ToInt16(result) > 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when c_TasaOCuota has a row valid on the validation date for this tax, factor type
        /// and rate value with traslado = 'Si'.
        /// </summary>
        public bool IsTrasladoRate(string tasaOCuota, string impuesto,
                                                      string tipoFactor)
        {
            const string query =
                "SELECT COUNT(*) AS cantidad FROM c_TasaOCuota WHERE impuesto = ?codigoActual AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha) AND c_TasaOCuota = ?codigoPedimento AND factor = ?codigoRequiere AND traslado = 'Si';";
            // Parameters are matched by name, so their order in the array does not have to follow
            // their order in the SQL text.
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?codigoActual", impuesto),
                                                                       new MySqlParameter("?codigoRequiere", tipoFactor),
                                                                       new MySqlParameter("?codigoPedimento", tasaOCuota),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// For a tax and factor type, reads the first valid 'Rango' row allowed for traslado and
        /// returns its c_TasaOCuota value as minimo and valor_maximo as maximo; returns false when
        /// no such row exists.
        /// </summary>
        public bool TryGetTrasladoRateRange(string impuesto, string tipoFactor, ref decimal minimo, ref decimal maximo)
        {
            bool regresar = false;
            // Fixed-rate rows are excluded by rango_o_fijo = 'Rango', so a tax that has only fixed
            // rates yields false here even though IsTrasladoRate may accept its values.
            string query = "SELECT c_TasaOCuota AS minimo, valor_maximo AS maximo FROM c_TasaOCuota WHERE impuesto = ?CodigoRiesgo AND factor = ?ClavePedimento AND rango_o_fijo = 'Rango' AND traslado = 'Si' AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?CodigoRiesgo", impuesto),
                                                                       new MySqlParameter("?ClavePedimento", tipoFactor),
                                                                       new MySqlParameter("?Fecha",validationDate.
                                                                                              Date)
                                                                   };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        // The ref outputs are written only when a row exists; on false they keep
                        // whatever the caller passed in.
                        if (reader.HasRows)
                        {
                            reader.Read();
                            // A NULL bound becomes 0; with a row holding 0.000000 and 0.160000 the
                            // outputs are 0.000000 and 0.160000.
                            minimo =Convert.IsDBNull(reader["minimo"]) ? 0 : reader.GetDecimal("minimo");
                            maximo = Convert.IsDBNull(reader["maximo"]) ? 0 : reader.GetDecimal("maximo");
                            regresar = true;
                        }
                    }
                }
            }
            

            return regresar;
        }
        /// <summary>
        /// Same check as IsTrasladoRate, but it requires retencion = 'Si' instead of traslado.
        /// </summary>
        public bool IsRetencionRate(string tasaOCuota, string impuesto,
                                                      string tipoFactor)
        {
            const string query =
                "SELECT COUNT(*) AS cantidad FROM c_TasaOCuota WHERE impuesto = ?codigoActual AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha) AND c_TasaOCuota = ?codigoPedimento AND factor = ?codigoRequiere AND retencion = 'Si';";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?codigoActual", impuesto),
                                                                       new MySqlParameter("?codigoRequiere", tipoFactor),
                                                                       new MySqlParameter("?codigoPedimento", tasaOCuota),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same as TryGetTrasladoRateRange but for rows with retencion = 'Si'; the bounds come back
        /// through the aliases tolerancia_inferior and tolerancia_superior, and the ref outputs
        /// stay untouched when no row matches.
        /// </summary>
        public bool TryGetRetencionRateRange(string impuesto, string tipoFactor, ref decimal minimo, ref decimal maximo)
        {
            bool regresar = false;
            string query = "Select c_TasaOCuota AS tolerancia_inferior, valor_maximo AS tolerancia_superior from  c_TasaOCuota where impuesto = ?ClavePedimento and factor = ?CveTipoPedimento and rango_o_fijo = 'Rango' and retencion = 'Si' and fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?ClavePedimento", impuesto),
                                                                       new MySqlParameter("?CveTipoPedimento", tipoFactor),
                                                                       new MySqlParameter("?Fecha",validationDate.Date)
                                                                   };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            minimo =Convert.IsDBNull(reader["tolerancia_inferior"]) ? 0 : reader.GetDecimal("tolerancia_inferior");
                            maximo = Convert.IsDBNull(reader["tolerancia_superior"]) ? 0 : reader.GetDecimal("tolerancia_superior");
                            regresar = true;
                        }
                    }
                }
            }
            return regresar;
        }
        /// <summary>
        /// Reads the cantidad column of c_NumPedimentoAduana for the customs office, patent and
        /// fiscal year valid on the validation date; true and cantidadAduana set only when that
        /// value is above zero.
        /// </summary>
        public bool TryGetCount(string aduana, string patente, string ejercicio, ref int cantidadAduana)
        {
            const string query = "SELECT cantidad FROM c_NumPedimentoAduana WHERE patente = ?IdProduto AND ejercicio = ?PedimentoAduanaOrigen AND c_Aduana = ?PedimentoClave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?PedimentoClave", aduana),
                                                                       new MySqlParameter("?PedimentoAduanaOrigen", ejercicio),
                                                                       new MySqlParameter("?IdProduto", patente),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            // A missing row or a stored cantidad of 0 gives false, and cantidadAduana keeps its
            // incoming value.
            if (result != null)
            {
                if (Convert.ToInt32(result) > 0)
                {
                    cantidadAduana = Convert.ToInt32(result);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when the state code exists under country 'MEX' and is valid on the validation date;
        /// the country is fixed in the SQL, not passed in.
        /// </summary>
        public bool IsMexicanState(string estado)
        {
            const string query = "SELECT COUNT(*) AS cantidad FROM c_Estado WHERE c_Estado = ?Clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR  fecha_fin_de_vigencia >= ?Fecha) AND c_Pais = 'MEX';";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?Clave", estado),
                                                                       new MySqlParameter("?Fecha",validationDate.Date)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts c_Municipio rows for this municipality code within the given state, without a
        /// date filter.
        /// </summary>
        public bool MunicipioExists(string municipio, string estado)
        {
            const string query = "SELECT COUNT(*) AS cantidad FROM c_Municipio WHERE c_Municipio = ?Clave AND c_Estado = ?Regimen;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?Clave", municipio),
                                                                       new MySqlParameter("?Regimen", estado)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Counts c_Localidad rows matching both the state and the locality code, without a date
        /// filter.
        /// </summary>
        public bool LocalidadExists(string localidad, string estado)
        {
            const string query = "SELECT COUNT(*) AS cantidad FROM c_Localidad WHERE c_Estado = ?CveTipoPedimento AND c_Localidad = ?ClavePedimento;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?ClavePedimento", localidad),
                                                                       new MySqlParameter("?CveTipoPedimento", estado)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts c_Estado rows for this state code under the given country, without a date filter,
        /// unlike IsMexicanState.
        /// </summary>
        public bool EstadoExists(string estado, string pais)
        {
            const string query = "SELECT COUNT(*) AS cantidad FROM c_Estado WHERE c_Pais = ?CveTipoPedimento AND c_Estado = ?ClavePedimento;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?CveTipoPedimento", pais),
                                                                       new MySqlParameter("?ClavePedimento", estado)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks that the postal code belongs to the state and, when given, to the locality and
        /// municipality; there is no date filter, and true means at least one row matched.
        /// </summary>
        public bool CodigoPostalExists(string codigoPostal, string estado, string localidad, string municipio)
        {
            string query = "SELECT COUNT(*) AS cantidad FROM c_CodigoPostal WHERE c_CodigoPostal = ?ClaveAduana AND c_Estado = ?Impcodigo  ";
            // Empty or null locality and municipality values widen the check: with localidad "01"
            // and municipio "" only the c_Localidad condition is added.
            if (!string.IsNullOrEmpty(localidad))
            {
                query += " AND c_Localidad = ?TipoFactor";
            }
            if (!string.IsNullOrEmpty(municipio))
            {
                query += " AND c_Municipio = ?Tipo";
            }
            // All four parameters are always bound, even when their conditions were not appended;
            // the unused ones simply go unreferenced by the SQL.
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?ClaveAduana", codigoPostal),
                                                                       new MySqlParameter("?Impcodigo", estado),
                                                                       new MySqlParameter("?TipoFactor", localidad),
                                                                       new MySqlParameter("?Tipo", municipio),
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                if (Convert.ToInt16(result) > 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns c_descripcioncorta from Altasat_UP_UpA where c_clave equals codigoSatAduana and
        /// c_ClaveU equals productoAduana; "" when there is no row, and a NULL column also converts
        /// to "".
        /// </summary>
        public string GetStringValue3(string productoAduana, string codigoSatAduana)
        {
            string regresar = "";
            const string query = "SELECT c_descripcioncorta FROM Altasat_UP_UpA WHERE c_clave = ?ClaveSat AND c_ClaveU = ?IdProdServUnidadAduana;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?ClaveSat", codigoSatAduana),
                                                                       new MySqlParameter("?IdProdServUnidadAduana", productoAduana)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                regresar = Convert.ToString(result);
            }
            return regresar;
        }
        /// <summary>
        /// Runs the same query with the same bindings as GetStringValue3, so the two return the
        /// same value for the same arguments.
        /// </summary>
        public string GetStringValue2(string productoAduana, string codigoSatAduana)
        {
            string regresar = "";
            const string query = "SELECT c_descripcioncorta FROM Altasat_UP_UpA WHERE c_clave = ?ClaveSat AND c_ClaveU = ?IdProdServUnidadAduana;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?ClaveSat", codigoSatAduana),
                                                                       new MySqlParameter("?IdProdServUnidadAduana", productoAduana)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                regresar = Convert.ToString(result);
            }
            return regresar;
        }
        /// <summary>
        /// Matches a group code inside c_grupoprodserv and the unit in c_unidadaduana;
        /// codigoSatAduana feeds the group pattern and productoAduana the unit, and the first
        /// matching description is returned, or "".
        /// </summary>
        public string GetStringValue(string productoAduana, string codigoSatAduana)
        {
            string regresar = "";
            // In LIKE each underscore matches exactly one character, so code "123" matches
            // "ABC-123-XYZ" but not "AB-123-XYZ".
            const string query = "SELECT C_DESCRIPCIONCORTA FROM altasat_up_upa WHERE c_grupoprodserv like concat('___-',?C_GRUPOPRODSERV,'-___') AND c_unidadaduana = ?C_UNIDADADUANA;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?C_GRUPOPRODSERV", codigoSatAduana),
                                                                       new MySqlParameter("?C_UNIDADADUANA", productoAduana)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                regresar = Convert.ToString(result);
            }
            return regresar;
        }
        /// <summary>
        /// Reads the two account-pattern columns of the payment-form row valid on the validation
        /// date and always overwrites both ref outputs, each with pattern text or null.
        /// </summary>
        public void GetAccountPatterns(string formaPago, ref string patronCuentaOrdenante, ref string patronCuentaBeneficiaria)
        {
            string first = null;
            string last = null;
            const string query =
                "SELECT patron_cuenta_ordenante AS primer_carac, patron_cuenta_beneficiaria AS ultimos_2carac FROM c_FormaPago WHERE c_FormaPago = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("?clave", formaPago),
                new MySqlParameter("?Fecha",validationDate.Date)
            };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (
                    var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            // A NULL or empty column leaves the output null, the same as having no
                            // row.
                            if (!reader.IsDBNull(reader.GetOrdinal("primer_carac")) && !string.IsNullOrEmpty(reader.GetString("primer_carac")))
                            {
                                // A value equal exactly to "SI" or "Si" also yields null, so only
                                // other text is passed back as a pattern.
                                if (
                                    reader.GetString("primer_carac").Equals(
                                        "SI") ||
                                    reader.GetString("primer_carac").Equals(
                                        "Si"))
                                {
                                    first = null;
                                }
                                else
                                {
                                    first =
                                        reader.GetString("primer_carac");
                                }
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("ultimos_2carac")) && !string.IsNullOrEmpty(reader.GetString("ultimos_2carac")))
                            {
                                if (
                                    reader.GetString("ultimos_2carac").Equals(
                                        "SI") ||
                                    reader.GetString("ultimos_2carac").Equals(
                                        "Si"))
                                {
                                    last = null;
                                }
                                else
                                {
                                    last =
                                        reader.GetString("ultimos_2carac");
                                }
                            }
                        }
                    }
                }
            }
            // Both outputs are assigned after the connection is closed, so a missing row resets
            // both to null.
            patronCuentaBeneficiaria = last;
            patronCuentaOrdenante = first;
        }
        /// <summary>
        /// Result of ResolveKind: None means the product key has no valid row, Unknown means the
        /// row names no value, and First to Fifth are the mapped codes.
        /// </summary>
        public enum ResolvedKind
        {
            None = 0, Unknown = 1,
            First = 2, Second = 3,
            Third = 4, Fourth = 5,
            Fifth = 6
        }
        /// <summary>
        /// Chooses the c_Impuesto column in HasSegment: Start tests Traslado and End tests
        /// Retencion.
        /// </summary>
        public enum Segment
        {
            Start = 0,
            End = 1
        }
        /// <summary>
        /// Set by ResolveKind from the shape of the stored text: Unset when it splits into exactly
        /// two parts around ':', Set otherwise.
        /// </summary>
        public enum SplitPart
        {
            Unset = 0,
            Set = 1,

        }
        /// <summary>
        /// Output of ResolveDirections for each of its two columns: None for "SI", Left or Right
        /// for the accepted other values.
        /// </summary>
        public enum Direction
        {
            None = 0,
            Left = 1,
            Right = 2
        }
        /// <summary>
        /// Reads complemento_que_debe_incluir for the product key on the validation date, sets
        /// enumSentido from whether the text holds one ':' and maps the chosen code to a
        /// ResolvedKind; a code outside the known list throws.
        /// </summary>
        public ResolvedKind ResolveKind(string claveProdServ, ref SplitPart enumSentido)
        {
            object result;
            string code = "";
            ResolvedKind reotno = ResolvedKind.Unknown;
            const string query = "SELECT complemento_que_debe_incluir FROM c_ClaveProdServ WHERE c_ClaveProdServ = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha)";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("?clave", claveProdServ),
                new MySqlParameter("?Fecha",validationDate.Date)
            };
            result = ExecuteScalar(query, CommandType.Text, parameters);
            // No valid row gives None with Unset, which callers can tell apart from a row with an
            // empty value.
            if (result == null)
            {
                enumSentido = SplitPart.Unset;
                return ResolvedKind.None;
            }
            else
            {
                // A NULL or whitespace-only value gives Unknown with Unset.
                if ((result is DBNull) || (string.IsNullOrEmpty(result.ToString().Trim())))
                {
                    enumSentido = SplitPart.Unset;
                    return ResolvedKind.Unknown;
                }
                else
                {
                    // "X:A1" splits into two parts, so enumSentido is Unset and the code is "A1";
                    // "A3" splits into one part, so enumSentido is Set and the code is "A3";
                    // "a:b:c" gives Set and the code "a".
                    string[] parts = Convert.ToString(result).Split(new char[] { ':' });
                    if (parts.Length == 2)
                    {
                        enumSentido = SplitPart.Unset;
                        code = parts[1];
                    }
                    else
                    {
                        enumSentido = SplitPart.Set;
                        code = parts[0];
                    }

                    // The comparison is exact and case-sensitive with no trimming, so " A1" or
                    // "a1" falls to the default branch.
                    switch (code)
                    {
                        case "A1":
                            {
                                reotno = ResolvedKind.First;
                                break;
                            }
                        case "A3":
                            {
                                reotno = ResolvedKind.Fifth;
                                break;
                            }
                        case "A5":
                            {
                                reotno = ResolvedKind.Second;
                                break;
                            }
                        case "A6":
                            {
                                reotno = ResolvedKind.Third;
                                break;
                            }
                        case "CT":
                            {
                                reotno = ResolvedKind.Fourth;
                                break;
                            }
                        default:
                            {
                                // Any other code throws with the message "Naturaleza " plus the
                                // code, so callers that do not catch it stop validation at this
                                // point.
                                throw new Exception("Naturaleza " + code);
                            }
                    }
                }
            }
            return reotno;
        }
        /// <summary>
        /// Reads incluir_iva_trasladado and incluir_ieps_trasladado for the product key on the
        /// validation date and maps each to a Direction; it returns true only when a row exists and
        /// both values are accepted.
        /// </summary>
        public bool ResolveDirections(string claveProdServ, ref Direction enumTmpContiene, ref Direction enumOcns)
        {
            bool regresar = false;
            const string query = "SELECT incluir_iva_trasladado AS optContieneEn, incluir_ieps_trasladado AS OptReqOCNS FROM c_ClaveProdServ WHERE c_ClaveProdServ = ?PatenteCodigo AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);";
            string stringContiene = "";
            string stringOCNS = "";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?PatenteCodigo", claveProdServ),
                                                                       new MySqlParameter("?Fecha",
                                                                                          validationDate.
                                                                                              Date)
                                                                   };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (
                    var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            // Values are trimmed and uppercased before matching, so " si " matches
                            // "SI"; NULL becomes "" and then goes to the default branch.
                            stringContiene = (Convert.IsDBNull(reader["optContieneEn"])
                                                  ? ""
                                                  : reader.GetString("optContieneEn").Trim()
                                                        .ToUpper());
                            stringOCNS = (Convert.IsDBNull(reader["OptReqOCNS"])
                                              ? ""
                                              : reader.GetString("OptReqOCNS").Trim().ToUpper());
                            regresar = true;
                        }
                    }
                }
            }
            // The first switch can set enumTmpContiene before the second one fails, so a false
            // result may still come with one output changed.
            if (regresar)
            {

                switch (stringContiene)
                {
                    case "SI":
                        {
                            enumTmpContiene = Direction.None;
                            break;
                        }
                    case "NO":
                        {
                            enumTmpContiene = Direction.Left;
                            break;
                        }
                    default:
                        {
                            // Any value other than SI or NO is compared with
                            // StringTable.GetString2(6); a match gives Left and anything else
                            // makes the result false.
                            if (stringContiene == StringTable.GetString2(6))
                            {
                                enumTmpContiene = Direction.Left;
                            }
                            else
                            {
                                regresar = false;
                            }
                            break;
                        }
                }
                // This column has no literal "NO" case: besides "SI", only the text from
                // StringTable.GetString2(11) is accepted, and it maps to Right.
                switch (stringOCNS)
                {
                    case "SI":
                        {
                            enumOcns = Direction.None;
                            break;
                        }
                    default:
                        {
                            if (stringOCNS == StringTable.GetString2(11))
                            {
                                enumOcns = Direction.Right;
                            }
                            else
                            {
                                regresar = false;
                            }
                            break;
                        }
                }
            }
            return regresar;
        }
        /// <summary>
        /// Counts rows for the country key with the query from StringTable.GetString2(86212),
        /// binding ?clave and ?Fecha; true when the count is at least 1.
        /// </summary>
        public bool IsEuropeanUnionCountry(string clave)
        {
            string query = StringTable.GetString2(86212);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?clave", clave),
                                                                       new MySqlParameter("?Fecha", validationDate.Date)
                                                                   };
            object result = ExecuteScalar(query, CommandType.Text, parameters);
            if (result != null)
            {
                short count = Convert.ToInt16(result);
                if (count >= 1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads the suma_valor column of the first row returned by the query from
        /// StringTable.GetString2(86746) for the key, binding only ?clave; returns 0 when no row
        /// comes back.
        /// </summary>
        public decimal GetExchangeRate(string clave)
        {
            decimal baseValue = 0;
            string query = StringTable.GetString2(86746);
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?clave", clave)
                                                                   };
            using (var connection = new MySqlConnection(connectionString))
            {
                using (var command = new MySqlCommand(query, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            baseValue = reader.GetDecimal("suma_valor");
                        }
                    }
                }
            }
            return baseValue;
        }
        /// <summary>
        /// Counts c_Colonia rows pairing this neighborhood code with the postal code, without a
        /// date filter.
        /// </summary>
        public bool ColoniaExists(string colonia, string codigoPostal)
        {

            const string query = "SELECT COUNT(*) AS cantidad FROM c_Colonia nom WHERE nom.c_Colonia = ?Clave and nom.c_CodigoPostal = ?Tipo;";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?Clave", colonia),
                                                                       new MySqlParameter("?Tipo", codigoPostal)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Checks that the payment type exists and, when impuesto is non-empty, that it belongs to
        /// that tax.
        /// </summary>
        public bool IsPresent(string tipoPagoRet, string impuesto)
        {
            // The "?Tipo = ''" alternative makes the tax optional: ("01", "") counts every row
            // with key 01, while ("01", "002") also requires impuesto = 002.
            const string query = "SELECT COUNT(*) AS cantidad FROM c_TipoPagoRet nom WHERE nom.c_TipoPagoRet = ?Clave and (nom.impuesto = ?Tipo or ?Tipo = '');";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?Clave", tipoPagoRet),
                                                                       new MySqlParameter("?Tipo", impuesto)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result != null)
            {
                return Convert.ToInt16(result) > 0;
            }
            return false;
        }
        /// <summary>
        /// Returns direccion_porcentual for the Clave and Tipo pair, or null when there is no row
        /// or the column is NULL, so zero and "absent" stay distinct.
        /// </summary>
        public decimal? GetIsrRetentionRate(string clavePedimento, string tipo)
        {
            const string query = "Select direccion_porcentual from c_nompedimentoaduana nom where nom.Clave = ?Clave and nom.Tipo = ?Tipo";
            MySqlParameter[] parameters = new MySqlParameter[]
                                                                   {
                                                                       new MySqlParameter("?Clave", clavePedimento),
                                                                       new MySqlParameter("?Tipo", tipo)
                                                                   };
            object result = ExecuteScalar(query,
                                                                                          CommandType.Text,
                                                                                          parameters);
            if (result == null)
            {
                return null;
            }
            if (result == DBNull.Value)
            {
                return null;
            }
            return Convert.ToDecimal(result);
        }
        /// <summary>
        /// Runs one command on a fresh connection that is opened and disposed within the call, and
        /// returns the first column of the first row; null commandParameters is allowed and adds
        /// nothing.
        /// </summary>
        internal object ExecuteScalar(string commandText,
                                                CommandType commandType,
                                                MySqlParameter[] commandParameters)
        {
            object result = null;
            using (var connection = new MySqlConnection(connectionString))
            {
                using (var command = new MySqlCommand(commandText, connection))
                {
                    command.CommandType = commandType;
                    if (commandParameters != null)
                        command.Parameters.AddRange(commandParameters);
                    connection.Open();
                    // ExecuteScalar gives null when the query returns no rows and DBNull.Value
                    // when the first column is NULL, which is why callers test for both.
                    result = command.ExecuteScalar();
                }
            }
            return result;
        }
    }
}
