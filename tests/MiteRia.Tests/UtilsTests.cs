using System;
using MiteRia.Utils;
using Validation;
using Xunit;

namespace MiteRia.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void RoundHalfUpAndHalfDownDifferOnTheMidpoint()
        {
            // 2.345 to two places: half up gives 2.35, half down gives 2.34. Off the midpoint both
            // agree (2.346 gives 2.35). Negative decimals throw.
            Assert.Equal(2.35m, csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(2.345m, 2));
            Assert.Equal(2.34m, csRedondeosYTruncados.CustomRound_0A5_RoundHalfDown(2.345m, 2));
            Assert.Equal(2.35m, csRedondeosYTruncados.CustomRound_0A5_RoundHalfDown(2.346m, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(1m, -1));
        }

        [Fact]
        public void UnzipOfAnEmptyOrBrokenAnswer_IsAnError()
        {
            // The stamping tests zip every request and unzip every answer; an empty or broken answer is the error left.
            string error = null;
            // Both failures return null. Each call overwrites error, so each message is checked
            // right after its call.
            Assert.Null(XmlZipCodec.UnzipXml(new byte[0], ref error));
            Assert.Equal("El contenido del Zip recibido está vacío.", error);
            Assert.Null(XmlZipCodec.UnzipXml(System.Text.Encoding.UTF8.GetBytes("<cfdi:Comprobante/>"), ref error));
            Assert.StartsWith("Error al descomprimir el documento Xml del Zip: ", error);
        }

        [Fact]
        public void DateDifference_LeavesOutZeroYearsAndMonths()
        {
            // Years and months are taken by the Nómina test's Antigüedad.
            Assert.Equal("P10D", new DateDifference(new DateTime(2024, 2, 1), new DateTime(2024, 2, 10)).ToString());
        }
    }
}
