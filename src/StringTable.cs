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
            { 16, "es-MX" },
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
