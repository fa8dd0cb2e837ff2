/*
 * Reads the SAT catalogs from the test database through CatalogRepository and TaxCatalog, with one
 * fixed lookup date unless a test needs another. Several lookups depend on the date: a row outside
 * its validity reads as missing. Several methods return their answer through ref parameters next
 * to the return value, and the tests pin both. A failing query must surface as an exception, not
 * as a missing record.
 */
using System;
using Validation;
using Xunit;
using Table = Validation.CatalogRepository.CatalogTable;
using Field = Validation.TaxCatalog.CatalogField33;

namespace MiteRia.Tests
{
    /// <summary>
    /// The SAT catalogs in the local MariaDB (src/Database/catalog-db.sh), read through
    /// CatalogRepository and TaxCatalog as the validators and builders read them.
    /// </summary>
    public class CatalogTests
    {
        /// <summary>
        /// Lookup date at which every row asserted as present below is expected to be valid.
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2025, 6, 1);

        /// <summary>
        /// A new repository per date, because the date fixed at construction decides which catalog
        /// rows count as valid.
        /// </summary>
        private static CatalogRepository Repository(DateTime fecha)
        {
            return new CatalogRepository(TestEnv.ConnectionString, fecha);
        }

        [Fact]
        public void RecordExists_RowOutsideItsValidity_AndTheTipoRelacionCatalogs()
        {
            Assert.True(Repository(Fecha).RecordExists(Table.Table10, "626"));
            // The same code at an earlier date is expected to be absent; TaxCatalog is expected to
            // apply the same validity check.
            Assert.False(Repository(new DateTime(2021, 6, 1)).RecordExists(Table.Table10, "626"));
            Assert.False(new TaxCatalog(TestEnv.ConnectionString, new DateTime(2021, 6, 1)).RecordExists(Field.Table10, "626"));

            // CFDI40.addCfdirelacionados checks TipoRelacion in both; the other catalogs are checked by the jobs' tests.
            Assert.True(Repository(Fecha).RecordExists(Table.Table09, "04"));
            Assert.True(new TaxCatalog(TestEnv.ConnectionString, Fecha).RecordExists(Field.TipoRelacion, "01"));

            // A query that fails (here: a database without the catalogs) is an error, not a missing record.
            string sinCatalogos = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(TestEnv.ConnectionString) { Database = "information_schema" }.ConnectionString;
            // Pointing the connection at information_schema keeps the server reachable while the
            // catalog tables are missing, so the query itself fails and the exception must
            // propagate.
            Assert.Throws<MySql.Data.MySqlClient.MySqlException>(() => new CatalogRepository(sinCatalogos, Fecha).RecordExists(Table.Table10, "626"));
        }

        [Fact]
        public void Currency_DecimalsExchangeRateRangeAndMaximumAmount()
        {
            var catalogs = Repository(Fecha);
            Assert.Equal(2, catalogs.GetCurrencyDecimals("USD"));
            // An unknown currency gives -1 rather than 0, since 0 is a legitimate number of
            // decimals.
            Assert.Equal(-1, catalogs.GetCurrencyDecimals("ZZZ"));

            decimal maximo = 0, minimo = 0;
            // The return is the rate, and the ref arguments receive the allowed maximum and
            // minimum: 20, 27 and 13 for USD.
            Assert.Equal(20m, catalogs.GetExchangeRate("USD", ref maximo, ref minimo));
            Assert.Equal(27m, maximo);
            Assert.Equal(13m, minimo);

            decimal sueldos = 0, noSueldos = 0;
            // For N the return equals the sueldos limit. For T it is 0 and noSueldos is
            // overwritten to 0, so a later reader cannot see the earlier 400000.
            Assert.Equal(999999999999999999.999999m, catalogs.GetMaxAmounts("N", ref sueldos, ref noSueldos));
            Assert.Equal(999999999999999999.999999m, sueldos);
            Assert.Equal(400000m, noSueldos);
            Assert.Equal(0m, catalogs.GetMaxAmounts("T", ref sueldos, ref noSueldos));
            Assert.Equal(0m, noSueldos);
        }

        [Fact]
        public void FormaPago_AccountPatterns()
        {
            string ordenante = null, beneficiaria = null;
            // Both patterns come back by ref and are regular expressions with alternation: the
            // ordenante accepts 10, 16 or 18 digits, and the beneficiaria only 10 or 18.
            Repository(Fecha).GetAccountPatterns("03", ref ordenante, ref beneficiaria);
            Assert.Equal("[0-9]{10}|[0-9]{16}|[0-9]{18}", ordenante);
            Assert.Equal("[0-9]{10}|[0-9]{18}", beneficiaria);
        }

        [Fact]
        public void RegimenFiscal_AndUsoCFDI_ForPersonasFisicasAndMorales()
        {
            var catalogs = Repository(Fecha);
            Assert.True(catalogs.HasCode("601", CatalogRepository.LookupMode.Secondary));
            // The same code is present under one lookup mode and absent under the other, so the
            // mode must match the kind of person being checked.
            Assert.False(catalogs.HasCode("601", CatalogRepository.LookupMode.Primary));

            Assert.True(catalogs.ExistsWithKey("CN01", CatalogRepository.LookupMode.Primary, "605"));
            Assert.False(catalogs.ExistsWithKey("CN01", CatalogRepository.LookupMode.Secondary, "605"));
        }

        [Fact]
        public void Pais_TaxIdPatternAndEuropeanUnion()
        {
            var catalogs = Repository(Fecha);
            string pattern = null;
            // On a mismatch the pattern used is returned by ref, so a caller can quote it; MEX
            // accepts a value the USA pattern would reject.
            Assert.False(catalogs.MatchesPattern("12345", "USA", ref pattern));
            Assert.Equal("[0-9]{9}", pattern);
            Assert.True(catalogs.MatchesPattern("ABC", "MEX", ref pattern));

            Assert.True(catalogs.IsEuropeanUnionCountry("DEU"));
            Assert.False(catalogs.IsEuropeanUnionCountry("USA"));
        }

        [Fact]
        public void ClaveProdServ_ComplementTaxesAndBorderStimulus()
        {
            var catalogs = Repository(Fecha);
            var part = CatalogRepository.SplitPart.Set;
            // part is passed in as Set and may be rewritten; an unknown code resolves to None.
            Assert.Equal(CatalogRepository.ResolvedKind.None, catalogs.ResolveKind("99999999", ref part));

            Assert.True(catalogs.IsBorderZoneProduct("84111506"));
            Assert.False(catalogs.IsBorderZoneProduct("01010101"));
            Assert.True(catalogs.IsBorderZonePostalCode("22000"));
            Assert.False(catalogs.IsBorderZonePostalCode("20000"));
        }

        [Fact]
        public void TasaOCuota_FixedValuesAndRanges()
        {
            var catalogs = Repository(Fecha);
            Assert.True(catalogs.IsTrasladoRate("0.160000", "002", "Tasa"));
            Assert.False(catalogs.IsTrasladoRate("0.100000", "002", "Tasa"));
            Assert.True(catalogs.IsRetencionRate("0.000000", "002", "Tasa"));
            // The same rate can be valid under one factor and invalid under another, so rate,
            // impuesto and factor are checked together.
            Assert.False(catalogs.IsRetencionRate("0.160000", "002", "Cuota"));

            // Starting both at -1 lets the assertions show the range was actually written, since
            // the expected minimum is 0.
            decimal minimo = -1, maximo = -1;
            // IVA-style fixed rates aside, this traslado combination has no range and returns
            // false.
            Assert.False(catalogs.TryGetTrasladoRateRange("001", "Tasa", ref minimo, ref maximo));
            Assert.True(catalogs.TryGetRetencionRateRange("001", "Tasa", ref minimo, ref maximo));
            Assert.Equal(0m, minimo);
            Assert.Equal(0.35m, maximo);
        }

        [Fact]
        public void Domicilio_EstadoMunicipioLocalidadColoniaAndCodigoPostal()
        {
            // The jobs' tests pass valid addresses through these; a value of another estado, pais or codigo postal must fail.
            var catalogs = Repository(Fecha);
            Assert.False(catalogs.IsMexicanState("TX"));
            Assert.False(catalogs.EstadoExists("AGU", "USA"));
            Assert.False(catalogs.LocalidadExists("01", "TX"));
            Assert.False(catalogs.ColoniaExists("0001", "22000"));
            // Each call pairs a valid code with a parent it does not belong to, so a true result
            // would mean the parent is ignored.
            Assert.False(catalogs.CodigoPostalExists("20000", "AGU", "02", null));
        }
    }
}
