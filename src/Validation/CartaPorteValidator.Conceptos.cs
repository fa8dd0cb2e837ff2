/*
 * Checks the conceptos of a Carta Porte XML document and appends a formatted message to the shared
 * errors string for each rule broken. Rows are read twice: first to match each claveProdServ
 * against the comprobante type and note any intermodal clave, then, only in Fail mode, to look
 * each row's value up in a catalog table. Transport flags and the comprobante type are read from
 * fields set elsewhere in the class. The file also holds decimal rounding, truncation and
 * attribute-parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Schema;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
namespace Validation {
  internal sealed partial class CartaPorteValidator {
    private void ValidateDocument(){
      // All six intermodal claves also appear in the transport list, so a row with an intermodal
      // clave passes the transport-list check too.
      List<string> transportClaves = new List<string>(){StringTable.GetString2(280101), StringTable.GetString2(280118), StringTable.GetString2(280135), StringTable.GetString2(280152), StringTable.GetString2(280169), StringTable.GetString2(280186), StringTable.GetString2(280203), StringTable.GetString2(280220), StringTable.GetString2(280237), StringTable.GetString2(280254), StringTable.GetString2(280271), StringTable.GetString2(280288), StringTable.GetString2(280305), StringTable.GetString2(280322), StringTable.GetString2(280339), StringTable.GetString2(280356), StringTable.GetString2(280373), StringTable.GetString2(280390), StringTable.GetString2(280407), StringTable.GetString2(280424), StringTable.GetString2(280441), StringTable.GetString2(280458), StringTable.GetString2(280475), StringTable.GetString2(280492), StringTable.GetString2(280509), StringTable.GetString2(280526), StringTable.GetString2(280543), StringTable.GetString2(280560), StringTable.GetString2(280577), StringTable.GetString2(280594), StringTable.GetString2(280611), StringTable.GetString2(280628), StringTable.GetString2(280645), StringTable.GetString2(280662), StringTable.GetString2(280679), StringTable.GetString2(280696), StringTable.GetString2(280713), StringTable.GetString2(280730), StringTable.GetString2(280747), StringTable.GetString2(280764), StringTable.GetString2(280781)},
          intermodalClaves = new List<string>(){StringTable.GetString2(280492), StringTable.GetString2(280509), StringTable.GetString2(280526), StringTable.GetString2(280543), StringTable.GetString2(280560), StringTable.GetString2(280577)};
      // Each bool becomes 0 or 1, so this counts the transport kinds present; for example,
      // ferroviario and maritimo set gives 2.
      int transportCount = Convert.ToInt32(hasFerroviario) + Convert.ToInt32(hasAutotransporte) + Convert.ToInt32(hasMaritimo) + Convert.ToInt32(hasAereo);
      string receptorRfc = document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), namespaces).Attributes[StringTable.GetString2(106837)].Value;
      // A row without the clave attribute makes the indexer return null, and reading Value then
      // throws.
      foreach (XmlNode row in document.SelectNodes(StringTable.GetString2(280798), namespaces)){
        string claveProdServ = row.Attributes[StringTable.GetString2(112184)].Value;
        // For the first comprobante type each clave must be in the transport list, and for the
        // second none may be. Errors are added once per offending row, so repeated claves give
        // repeated messages.
        if (tipoDeComprobante == StringTable.GetString2(165167)){if (!transportClaves.Contains(claveProdServ)){errors += FormatMessage(StringTable.GetString2(167683), string.Format(StringTable.GetString2(280891), tipoDeComprobante, claveProdServ));}}
        else if (tipoDeComprobante == StringTable.GetString2(22118)){if (transportClaves.Contains(claveProdServ)){errors += FormatMessage(StringTable.GetString2(167683), string.Format(StringTable.GetString2(280891), tipoDeComprobante, claveProdServ));}}
        // The flag is only set here, never cleared, so one intermodal row is enough to mark the
        // whole document.
        if (intermodalClaves.Contains(claveProdServ)) { hasIntermodalClave = true; }
      }
      if (tipoDeComprobante == StringTable.GetString2(165167)){
        // Under the first type, an intermodal clave needs at least two transport kinds, and
        // without one at most one kind is allowed; for example, count 1 with intermodal fails and
        // count 2 without it fails.
        if (hasIntermodalClave){if (transportCount < 2){errors += FormatMessage(StringTable.GetString2(167915), string.Format(StringTable.GetString2(281317), tipoDeComprobante));}}
        else {if (transportCount >= 2){errors += FormatMessage(StringTable.GetString2(167915), string.Format(StringTable.GetString2(281843), tipoDeComprobante, transportCount));}}
      } else if (tipoDeComprobante == StringTable.GetString2(22118)){
        // Under the second type, both an intermodal clave and two or more transport kinds are
        // rejected.
        if (hasIntermodalClave || transportCount >= 2){errors += FormatMessage(StringTable.GetString2(167915), string.Format(StringTable.GetString2(281843), tipoDeComprobante, transportCount));}
      }
      // Catalog checks run only in Fail mode; Warn and Ignore skip this second pass.
      if (format == ValidationMode.Fail){
        foreach (XmlNode row in document.SelectNodes(StringTable.GetString2(280798), namespaces)){
          string value = row.Attributes[StringTable.GetString2(112845)].Value;
          if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.Table15, value)){errors += FormatMessage(StringTable.GetString2(166523), string.Format(StringTable.GetString2(282381), value));}
          // The indexer returns the first child element with that name, or null when there is
          // none.
          if (value == StringTable.GetString2(62341)){if (row[StringTable.GetString2(282635)] == null){errors += FormatMessage(StringTable.GetString2(166523), string.Format(StringTable.GetString2(282664), value));}}
        }
      }
    }

    /// <summary>
    /// Each message ends with LineBreak, so appended messages stay on separate lines.
    /// </summary>
    private string FormatMessage(string name, string value){return string.Format(StringTable.GetString2(283030), name, value, LineBreak);}
    /// <summary>
    /// Negative precision is rejected before Math.Round; for example, 2.345 at 2 places with
    /// AwayFromZero gives 2.35.
    /// </summary>
    private static decimal RoundDecimal(decimal value, int decimals, MidpointRounding mode){if (decimals < 0) throw new ArgumentOutOfRangeException(StringTable.GetString2(113405));return Math.Round(value, decimals, mode);}
    /// <summary>
    /// Scales by ten to the power decimals, cuts toward zero, then scales back; for example, 2.349
    /// at 2 gives 234.9, then 234, then 2.34, and -2.349 gives -2.34. Zero returns 0 without
    /// scaling, and a product too large for decimal throws OverflowException, which is rethrown.
    /// </summary>
    private static decimal TruncateDecimal(decimal value,int decimals){decimal result = new decimal(0);if (decimals < 0) throw new ArgumentOutOfRangeException(StringTable.GetString2(113405));try {if (value != new decimal(0)) {decimal factor = (decimal)Math.Pow(10, decimals);decimal scaled = Math.Truncate(factor * value);result = scaled / factor;}} catch (Exception) { throw; }return result;}
    /// <summary>
    /// Both conditions are needed: the first attribute must equal the given string and the distance
    /// attribute must exist.
    /// </summary>
    private static bool IsDestinoConDistancia(XElement element) {return ((string)element.Attribute(StringTable.GetString2(247205))) == StringTable.GetString2(247232) && element.Attribute(StringTable.GetString2(176461)) != null;}
    /// <summary>
    /// decimal.Parse uses the current culture and throws FormatException on text that is not a
    /// number.
    /// </summary>
    private static decimal ParseDistancia(System.Xml.Linq.XElement element) { return decimal.Parse(element.Attribute(StringTable.GetString2(176461)).Value); }
    private static decimal ParsePesoEnKg(System.Xml.Linq.XElement element) { return decimal.Parse(element.Attribute(StringTable.GetString2(283055)).Value); }
    private enum Toggle{Disabled = 0, Enabled = 1}
    /// <summary>
    /// Only Fail is tested in this file, and it turns on the catalog pass.
    /// </summary>
    private enum ValidationMode{Ignore = 0, Warn = 1, Fail = 2}
  }
}
