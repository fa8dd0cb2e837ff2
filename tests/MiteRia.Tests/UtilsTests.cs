using System;
using System.Xml;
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
            Assert.Equal(2.35m, csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(2.345m, 2));
            Assert.Equal(2.34m, csRedondeosYTruncados.CustomRound_0A5_RoundHalfDown(2.345m, 2));
            Assert.Equal(2.35m, csRedondeosYTruncados.CustomRound_0A5_RoundHalfDown(2.346m, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(1m, -1));
        }

        [Fact]
        public void ZipThenUnzipGivesTheSameXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\"><cfdi:Emisor Rfc=\"EKU9003173C9\"/></cfdi:Comprobante>");
            string error = null;
            XmlDocument back = XmlZipCodec.UnzipXml(XmlZipCodec.ZipXml(doc), ref error);
            Assert.Null(error);
            Assert.Equal(doc.OuterXml, back.OuterXml);

            Assert.Null(XmlZipCodec.UnzipXml(new byte[0], ref error));
            Assert.Equal("El contenido del Zip recibido está vacío.", error);
        }

        [Fact]
        public void DateDifferenceWritesTheDuration()
        {
            Assert.Equal("P3Y2M0D", new DateDifference(new DateTime(2020, 1, 15), new DateTime(2023, 3, 14)).ToString());
            Assert.Equal("P10D", new DateDifference(new DateTime(2024, 2, 1), new DateTime(2024, 2, 10)).ToString());
        }
    }
}
