using System;
using System.IO;

namespace MiteRia.Tests
{
    /// <summary>
    /// What the tests share: the catalog database's connection string and the test CSD.
    /// </summary>
    internal static class TestEnv
    {
        /// <summary>
        /// MITERIA_DB, when set, replaces the local default.
        /// </summary>
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("MITERIA_DB") ?? "Server=127.0.0.1;Port=3306;Database=miteria;Uid=miteria;Pwd=miteria;";

        public static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");
        public static readonly string CerPath = Path.Combine(DataDir, "csd_EKU9003173C9.cer");
        public static readonly string KeyPath = Path.Combine(DataDir, "csd_EKU9003173C9.key");
        public const string KeyPassword = "12345678a";
        public const string RfcEmisor = "EKU9003173C9";

        /// <summary>The current time to the second, for a document's Fecha.</summary>
        public static DateTime Ahora()
        {
            DateTime ahora = DateTime.Now;
            // Removes the sub-second ticks: 10:30:00.750 becomes 10:30:00. AddTicks keeps the
            // Kind.
            return ahora.AddTicks(-(ahora.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
