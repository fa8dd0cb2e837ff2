using System.Collections.Generic;

namespace Validation
{
    /// <summary>
    /// Tabla de las cadenas del ensamblado, por su desplazamiento en la tabla original.
    /// </summary>
    internal static class StringTable
    {
        private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 6, "SÍ" },
            { 11, "NO" },
            { 16, "es-MX" },
            { 77044, "SELECT formato_de_reg_identidad_tributaria FROM c_Pais WHERE c_Pais = ?clave AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);" },
            { 77420, "^{0}$" },
            { 77431, "SELECT COUNT(*) AS cantidad FROM c_UsoCFDI WHERE c_UsoCFDI = ?codigo AND {0} = 'Si' AND FIND_IN_SET('{1}', REPLACE(regimen_fiscal_receptor, ' ', '')) > 0 AND fecha_inicio_de_vigencia <= ?Fecha AND (fecha_fin_de_vigencia IS NULL OR fecha_fin_de_vigencia >= ?Fecha);" },
            { 79331, "SELECT COUNT(*) AS cantidad FROM c_ClaveProdServ WHERE c_ClaveProdServ = ?clave AND estimulo_franja_fronteriza = 1;" },
            { 86212, "SELECT COUNT(cp.c_Pais) AS cantidad FROM c_Pais cp WHERE cp.c_Pais = ?clave AND FIND_IN_SET('UniónEuropea', REPLACE(cp.agrupaciones, ' ', '')) > 0 AND cp.fecha_inicio_de_vigencia <= ?Fecha AND (cp.fecha_fin_de_vigencia IS NULL OR cp.fecha_fin_de_vigencia >= ?Fecha);" },
            { 86746, "SELECT tipo_cambio AS suma_valor FROM c_Moneda WHERE c_Moneda = ?clave AND tipo_cambio IS NOT NULL;" },
            { 96592, "M" },
            { 113216, ".xml" },
            { 113225, "El contenido del Zip recibido está vacío." },
            { 113308, "Error al descomprimir el documento Xml del Zip: " },
            { 113405, "La precisión no puede ser negativa" },
            { 113474, "P{0}{1}{2}D" },
            { 113497, "Y" },
        };

        public static string GetString2(int id)
        {
            return strings[id];
        }
    }
}
