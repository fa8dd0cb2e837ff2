using System;
using System.Runtime.InteropServices;

namespace Validation
{
    /// <summary>
    /// Contiene métodos para comprimir y descomprimir documentos Xml en memoria.
    /// </summary>
    internal sealed class XmlZipCodec
    {
        /// <summary>
        /// Convierte un Xml en un binario Zip.
        /// </summary>
        /// <param name="xmlDocument">Documento Xml.</param>
        public static byte[] ZipXml(System.Xml.XmlDocument xmlDocument)
        {
            // A new GUID plus the StringTable suffix gives every archive a single entry with a
            // unique name.
            string entryName = System.Guid.NewGuid().ToString() + StringTable.GetString2(0x1BA40);
            // The bytes are always UTF-8, whatever encoding the document's declaration names.
            System.IO.MemoryStream msXml = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(xmlDocument.OuterXml));
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream os = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(ms);
            // Level 3 of 0 to 9 favours speed over size.
            os.SetLevel(3);
            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(entryName);
            entry.DateTime = System.DateTime.Now;
            os.PutNextEntry(entry);
            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(msXml, os, new byte[4096]);
            os.CloseEntry();
            // Close must run to write the archive's closing records. With IsStreamOwner false it
            // leaves ms open, so ms can still be read.
            os.IsStreamOwner = false;
            os.Close();
            ms.Position = 0;
            return ms.ToArray();
        }

        /// <summary>
        /// Convierte un comprimido Zip a documento xml sin descomprimir en disco
        /// </summary>
        public static System.Xml.XmlDocument UnzipXml(byte[] zippedBytes, ref string errorMessage)
        {
            // Null or empty input returns null with a message instead of throwing.
            if (zippedBytes == null || zippedBytes.Length == 0)
            {
                errorMessage = StringTable.GetString2(0x1BA49);
                return null;
            }

            System.IO.Stream unzippedEntryStream;
            System.IO.Stream inputStream = new System.IO.MemoryStream(zippedBytes);
            ICSharpCode.SharpZipLib.Zip.ZipInputStream zipInStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(inputStream);
            try
            {
                // Only the first entry is read. Input with no entries yields empty text, so
                // LoadXml throws and the catch reports it.
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zipInStream.GetNextEntry();
                unzippedEntryStream = zipInStream;

                byte[] data = new byte[4096];
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(unzippedEntryStream, ms, data);
                // The bytes are decoded as UTF-8, which matches ZipXml.
                string xmlTemp = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                zipInStream.CloseEntry();
                zipInStream.Close();

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(xmlTemp);

                return doc;
            }
            catch (Exception ex)
            {
                // Input that is not a zip or that holds malformed Xml returns null, with the
                // exception message appended.
                errorMessage = StringTable.GetString2(0x1BA9C) + ex.Message;
                return null;
            }
            finally
            {
                zipInStream = null;
            }
        }
    }

}
