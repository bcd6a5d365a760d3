/*
 * Compresses strings into deflate bytes and back, reads entries out of zip archives, zips a folder
 * tree into a stream, and wraps compressed text as Base64 inside a ZippedContent CDATA element for
 * XML transport. Compress and Decompress are the paired primitives that ZipAndWrapWsXml and
 * UnZipWsXml build on. Both directions use Encoding.Default, so text only round-trips between
 * processes sharing that default encoding. Compress, Decompress and UnZipFile log failures and
 * return null, and UnZipWsXml falls back to returning its input; the remaining methods let
 * exceptions reach the caller.
 */
namespace WELRODOR.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Web;
    using System.Text;
    using System.Xml;
    using log4net;
    using ICSharpCode.SharpZipLib.Zip;

    [ComVisible(true)]
    public class Compression
    {
        private static ILog log = LogManager.GetLogger(typeof(Compression));

        public static byte[] Compress(string input)
        {
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Level 9 is the strongest deflate setting; 4096*32 gives the deflater a
                    // 131072-byte output buffer.
                    ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream outputStream =
                        new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(memoryStream,
                            new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(9), 4096*32);
                    
                    // The string is encoded with Encoding.Default, the same encoding UnZipWsXml
                    // uses to decode; the second GetBytes call is only there to supply the length.
                    outputStream.Write(Encoding.Default.GetBytes(input), 0, Encoding.Default.GetBytes(input).Length);
                    // Close must come before ToArray: it finishes the deflate stream and flushes
                    // the final block into memoryStream, whose ToArray still works once the stream
                    // is closed.
                    outputStream.Close();

                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null input, is logged and reported as null, so callers
                // have to check the result before using it.
                log.Error("CompressString failed!\r\n", ex);
                
                return null;
            }
        }

        public static byte[] Decompress(byte[] input)
        {
            try
            {
                // An empty array yields null rather than an empty result; a null array throws here
                // and is caught below, which also gives null.
                if (input.Length < 1)
                {
                    return null;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream decompressionStream =
                        new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(new MemoryStream(input));
                    // Output is copied in 4096-byte chunks until Read returns 0, so the
                    // decompressed size does not need to be known in advance.
                    byte[] buffer = new byte[4096];

                    while (true)
                    {
                        int size = decompressionStream.Read(buffer, 0, buffer.Length);
                        if (size <= 0) break;
                        ms.Write(buffer, 0, size);
                    }

                    decompressionStream.Close();

                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                log.Error("DecompressField failed!\r\n", ex);

                return null;
            }
        }

        public static Stream UnZipFile(Stream inputStream)
        {
            try
            {
                // Returns an open stream over the first entry that is not a directory, reading
                // through the ZipFile, which is left open; an archive with no file entries, or one
                // that cannot be read, gives null.
                ZipFile z = new ZipFile(inputStream);

                foreach (ZipEntry ze in z)
                {
                    if (ze != null && !ze.IsDirectory)
                    {
                        return z.GetInputStream(ze);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("UnZipFile failed!\r\n", ex);
            }

            return null;
        }

        public static IEnumerable<Stream> UnzipAllFiles(Stream inputStream)
        {
            // As an iterator, this body does not run until enumeration starts, so errors from
            // opening the archive surface in the caller's loop rather than at the call. Unlike
            // UnZipFile, directory entries are yielded too, and nothing is caught.
            ZipFile z = new ZipFile(inputStream);
            foreach (ZipEntry ze in z) {
                yield return z.GetInputStream(ze);
            }
        }

        /// <summary>Outputs a stream of an zip file of given folder (physical or mapped path) including the subfiles and folders</summary>
        /// <param name="folder">Path of physical or mapped (/ the right way, not \)</param>
        /// <param name="outputStream">stream where to write the zip file into</param>
        public static void ZipFolder(string folder, Stream outputStream)
        {
            ZipOutputStream zipOutputStream = new ZipOutputStream(outputStream);

            // 1:Fastest ... 9:Best Compression
            zipOutputStream.SetLevel(9);

            // Passing folder as both root and current folder makes every entry name relative to
            // it.
            ZipFolder(folder, folder, zipOutputStream);

            // Finish writes the archive's closing directory, without which the output is not a
            // readable zip.
            zipOutputStream.Finish();
            zipOutputStream.Close();
        }

        /// <summary>
        /// Recurses depth first, so every subfolder's files are written before the current folder's
        /// own files.
        /// </summary>
        private static void ZipFolder(string RootFolder, string CurrentFolder, ZipOutputStream zStream)
        {
            //check if currentfolder has subfolders
            foreach (string Folder in Directory.GetDirectories(CurrentFolder))
            {
                ZipFolder(RootFolder, Folder, zStream);
            }

            //save relative path for puting in zip later!
            string relativePath = CurrentFolder.Substring(RootFolder.Length) + "/";

            //we must have a entry for the folder itself
            if (relativePath.Length > 1)
            {
                ZipEntry dirEntry = new ZipEntry(ZipEntry.CleanName(relativePath));
                dirEntry.DateTime = DateTime.Now;
            }

            foreach (string file in Directory.GetFiles(CurrentFolder))
            {
                // For the root folder relativePath is "/" (length 1), so its files get bare names.
                // For root C:/data and current folder C:/data/img it is "/img/", which gives
                // entries like img/a.png.
                AddFileToZip(zStream, relativePath, file);
            }
        }

        private static void AddFileToZip(ZipOutputStream zStream, String relativePath, string file)
        {
            var fileInfo = new FileInfo(file);

            //make the file Compressed into Zip
            string entryName = ZipEntry.CleanName((relativePath.Length > 1 ? relativePath : String.Empty) + Path.GetFileName(file));
            ZipEntry entry = new ZipEntry(entryName);
            // Timestamp and Size are taken from the file on disk before PutNextEntry writes the
            // entry header.
            entry.DateTime = fileInfo.LastWriteTime;
            entry.Size = fileInfo.Length;

            //compress file data and put it into osZipOutputstream
            zStream.PutNextEntry(entry);

            byte[] buffer = new byte[4096];

            using (FileStream fs = File.OpenRead(file))
            {
                int sourceBytes;
                do
                {
                    // The final pass writes zero bytes when Read returns 0, and that same value
                    // ends the loop.
                    sourceBytes = fs.Read(buffer, 0, buffer.Length);
                    zStream.Write(buffer, 0, sourceBytes);
                } while (sourceBytes > 0);
            }

            // CloseEntry completes this entry's compressed data so the next PutNextEntry starts
            // cleanly.
            zStream.CloseEntry();
        }

        public static String ZipAndWrapWsXml(String input)
        {
            // Builds a ZippedContent root holding one CDATA section of Base64 compressed text, the
            // exact shape UnZipWsXml looks for.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ZippedContent");

            doc.AppendChild(root);

            XmlCDataSection cdataSection = doc.CreateCDataSection(Convert.ToBase64String(Compress(input)));

            root.AppendChild(cdataSection);

            StringWriter sw = new StringWriter();
            // Default writer settings emit an XML declaration; Flush is required before reading
            // the StringWriter, or buffered output could be missing.
            XmlWriter xw = XmlWriter.Create(sw);

            doc.WriteTo(xw);
            xw.Flush();

            return sw.ToString();
        }

        public static String UnZipWsXml(String input)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the input.
                doc.XmlResolver = null;

                doc.LoadXml(input);

                // Only a document whose root's first child is a CDATA section is treated as
                // zipped. Anything else, including invalid XML or invalid Base64, falls through to
                // returning the input unchanged.
                if (doc.DocumentElement != null && doc.DocumentElement.FirstChild != null &&
                    doc.DocumentElement.FirstChild is XmlCDataSection)
                {
                    byte[] decodedValue =
                        Convert.FromBase64String(((XmlCDataSection) doc.DocumentElement.FirstChild).Value);
                    byte[] decompressedValue = Decompress(decodedValue);

                    if (decompressedValue != null)
                    {
                        // Decoded with Encoding.Default to match Compress; if Decompress returns
                        // null, the input is returned instead.
                        return Encoding.Default.GetString(decompressedValue);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("UnZipWsXml failed!\r\n", ex);
            }
            
            return input;
        }
    }
}
