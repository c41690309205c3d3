/*
 * Maps file names to plain or encrypted variants by extension, and loads their contents as
 * streams, XML objects or text, decrypting when needed. GetFileType classifies a name and
 * GetDestinationFilename maps each type to its counterpart name. Each Get...FromEncryptedFile
 * loader first chooses between the plain and encrypted copy of a file, preferring the newer one.
 * Encrypted content is decrypted as a whole and then read as a zip archive whose first entry holds
 * the data. The XML loaders reject types other than XML and XSLT before reading, and
 * DecryptToNewFile writes decrypted content beside its source under the counterpart name.
 */
namespace FileEncryptionDecryption
{
    using Seltanex.Desktop;
    using Ionic.Zip;
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// Holds no state; every member works only from the file name it is given and the file system.
    /// </summary>
    internal static class EncryptedFileLoader
    {
        /// <summary>
        /// Classifies a name by its last extension only, without the dot and in upper case, so
        /// matching ignores case: "Report.FpsEnc" and "report.FPSENC" are both
        /// EncryptedSpreadsheet, and "a.xml.poz" is EncryptedPozFile. A name with no extension, or
        /// with one not listed, gives Undefined.
        /// </summary>
        internal static FileTypeEnum GetFileType(string filename)
        {
            switch (Path.GetExtension(filename).Replace(".", "").ToUpper())
            {
                case "XLS":
                case "XLSX":
                    return FileTypeEnum.UnencryptedSpreadsheet;

                case "FPSENC":
                    return FileTypeEnum.EncryptedSpreadsheet;

                case "XSLT":
                    return FileTypeEnum.UnencryptedXsltTransform;

                case "FPTENC":
                    return FileTypeEnum.EncryptedXsltTransform;

                case "XML":
                    return FileTypeEnum.UnencryptedXmlDocument;

                case "FPXENC":
                    return FileTypeEnum.EncryptedXmlDocument;

                case "PNG":
                    return FileTypeEnum.UnencryptedPngImage;

                case "FPIENC":
                    return FileTypeEnum.EncryptedPngImage;

                case "POZ":
                    return FileTypeEnum.EncryptedPozFile;
            }
            return FileTypeEnum.Undefined;
        }

        /// <summary>
        /// Encrypted names are mapped to their plain counterpart, e.g. "report.FPSEnc" to
        /// "report.xlsx"; plain and Undefined names come back unchanged.
        /// </summary>
        internal static string GetUnencryptedFilename(string possiblyUnencryptedFilename)
        {
            if (!IsEncryptedFileType(possiblyUnencryptedFilename))
            {
                return possiblyUnencryptedFilename;
            }
            return GetDestinationFilename(possiblyUnencryptedFilename);
        }

        /// <summary>
        /// Plain and Undefined names are mapped to their encrypted counterpart, e.g. "data.xml" to
        /// "data.FPXEnc" and "notes.txt" to "notes.txt.Poz"; names that are already encrypted come
        /// back unchanged.
        /// </summary>
        internal static string GetEncryptedFilename(string possiblyEncryptedFilename)
        {
            if (!IsEncryptedFileType(possiblyEncryptedFilename))
            {
                return GetDestinationFilename(possiblyEncryptedFilename);
            }
            return possiblyEncryptedFilename;
        }

        /// <summary>
        /// Swaps a name to the counterpart of its type, keeping the directory and base name. The
        /// mapping does not round-trip for .xls: "book.xls" gives "book.FPSEnc", which maps back to
        /// "book.xlsx".
        /// </summary>
        internal static string GetDestinationFilename(string filename)
        {
            switch (GetFileType(filename))
            {
                case FileTypeEnum.EncryptedSpreadsheet:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".xlsx");

                case FileTypeEnum.UnencryptedSpreadsheet:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".FPSEnc");

                case FileTypeEnum.EncryptedXsltTransform:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".xslt");

                case FileTypeEnum.UnencryptedXsltTransform:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".FPTEnc");

                case FileTypeEnum.EncryptedXmlDocument:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".xml");

                case FileTypeEnum.UnencryptedXmlDocument:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".FPXEnc");

                case FileTypeEnum.EncryptedPngImage:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".png");

                case FileTypeEnum.UnencryptedPngImage:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".FPIEnc");

                // Only the .Poz extension is dropped, so "notes.txt.Poz" gives "notes.txt", which
                // reverses the fallback below.
                case FileTypeEnum.EncryptedPozFile:
                    return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            }
            // Undefined types get ".Poz" appended to the whole file name, e.g. "notes.txt" gives
            // "notes.txt.Poz".
            return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileName(filename) + ".Poz");
        }

        /// <summary>
        /// Encrypted types, Poz included, give true; plain types and Undefined give false.
        /// </summary>
        internal static bool IsEncryptedFileType(string filename)
        {
            switch (GetFileType(filename))
            {
                case FileTypeEnum.EncryptedSpreadsheet:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.EncryptedXsltTransform:
                case FileTypeEnum.EncryptedPngImage:
                case FileTypeEnum.EncryptedPozFile:
                    return true;

                case FileTypeEnum.Undefined:
                case FileTypeEnum.UnencryptedSpreadsheet:
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.UnencryptedPngImage:
                    return false;
            }
            throw new Exception("Unable to determine if file is encrypted, unknown filetype: " + Path.GetFileName(filename));
        }

        /// <summary>
        /// Reads the whole file into memory; the returned stream starts at position 0.
        /// </summary>
        internal static MemoryStream GetMemoryStreamFromFile(string filename)
        {
            return new MemoryStream(File.ReadAllBytes(filename));
        }

        /// <summary>
        /// Returns the encrypted counterpart if it exists and is the newer copy, otherwise the name
        /// as given. For a name that is already encrypted, both arguments passed to WhichFile are
        /// the same name.
        /// </summary>
        private static string GetEncryptedFilenameIfExists(string fileName)
        {
            return WhichFile(GetEncryptedFilename(fileName), fileName);
        }

        /// <summary>
        /// Picks the newer of two files by last write time, and the plain name wins on equal times
        /// because the comparison is strict. If only the encrypted file exists it is used. If
        /// neither exists, the plain name is returned and the later read of it throws
        /// FileNotFoundException.
        /// </summary>
        private static string WhichFile(string encFileName, string fileName)
        {
            var encFileExists = File.Exists(encFileName);
            var fileExists = File.Exists(fileName);
            if (encFileExists && fileExists)
            {
                if (File.GetLastWriteTime(encFileName) > File.GetLastWriteTime(fileName))
                {
                    return encFileName;
                }
                return fileName;
            }
            if (encFileExists)
            {
                return encFileName;
            }
            return fileName;
        }

        /// <summary>
        /// Resolves which copy to read, then returns its content as a stream at position 0. Plain
        /// types are returned byte for byte. Encrypted types go through Encryption.Decrypt, the
        /// result is read as a zip archive, and only its first entry is extracted. An Undefined
        /// name resolves to its .Poz counterpart, so "notes.txt" is loaded as a Poz file when
        /// "notes.txt.Poz" is the only copy or the newer one.
        /// </summary>
        internal static MemoryStream GetMemoryStreamFromEncryptedFile(string potentiallyEncryptedFilename)
        {
            potentiallyEncryptedFilename = GetEncryptedFilenameIfExists(potentiallyEncryptedFilename);
            // The type comes from the resolved name, not from the name passed in.
            var fileType = GetFileType(potentiallyEncryptedFilename);
            var sourceBytes = GetMemoryStreamFromFile(potentiallyEncryptedFilename).ToArray();
            byte[] destinationBytes;
            switch (fileType)
            {
                case FileTypeEnum.UnencryptedSpreadsheet:
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.UnencryptedPngImage:
                    destinationBytes = sourceBytes;
                    break;

                case FileTypeEnum.EncryptedSpreadsheet:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.EncryptedXsltTransform:
                case FileTypeEnum.EncryptedPngImage:
                case FileTypeEnum.EncryptedPozFile:
                    destinationBytes = Encryption.Decrypt(sourceBytes);
                    var zip = ZipFile.Read(new MemoryStream(destinationBytes));
                    var ms = new MemoryStream();
                    zip[0].Extract(ms);
                    // Extracting leaves the position at the end of the written data; rewinding
                    // lets callers read from the start.
                    ms.Position = 0L;
                    return ms;
                // Undefined names end here when no .Poz counterpart is chosen.
                default:
                    throw new Exception("Invalid file type : " + Path.GetFileName(potentiallyEncryptedFilename));
            }
            return new MemoryStream(destinationBytes);
        }

        /// <summary>
        /// Accepts XML and XSLT types only, checked on the resolved name, and parses the whole
        /// content before the stream is disposed.
        /// </summary>
        internal static XmlDocument GetXmlDocumentFromEncryptedFile(string potentiallyEncryptedFilename)
        {
            potentiallyEncryptedFilename = GetEncryptedFilenameIfExists(potentiallyEncryptedFilename);
            var fileType = GetFileType(potentiallyEncryptedFilename);
            switch (fileType)
            {
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.EncryptedXsltTransform:
                    break;
                default:
                    throw new Exception("Invalid file type : " + Path.GetFileName(potentiallyEncryptedFilename));
            }
            var xmlDocument = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched.
            xmlDocument.XmlResolver = null;
            using (var stream = GetMemoryStreamFromEncryptedFile(potentiallyEncryptedFilename))
            {
                xmlDocument.Load(stream);
                return xmlDocument;
            }
        }

        /// <summary>
        /// Checks the type the same way as the other XML loaders, then returns a reader over the
        /// decrypted stream.
        /// </summary>
        internal static XmlReader GetXmlReaderFromEncryptedFile(string potentiallyEncryptedFilename)
        {
            potentiallyEncryptedFilename = GetEncryptedFilenameIfExists(potentiallyEncryptedFilename);
            var fileType = GetFileType(potentiallyEncryptedFilename);
            switch (fileType)
            {
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.EncryptedXsltTransform:
                    break;
                default:
                    throw new Exception("Invalid file type : " + Path.GetFileName(potentiallyEncryptedFilename));
            }
            // The stream is not disposed here because the returned reader pulls data from it as it
            // reads; the caller owns the reader.
            var stream = GetMemoryStreamFromEncryptedFile(potentiallyEncryptedFilename);
            return XmlReader.Create(stream);
        }

        /// <summary>
        /// Resolves and checks the name, then hands it to GetXmlReaderFromEncryptedFile, which
        /// resolves it again to the same file; XDocument.Load reads it in full.
        /// </summary>
        internal static XDocument GetXDocumentFromEncryptedFile(string potentiallyEncryptedFilename)
        {
            potentiallyEncryptedFilename = GetEncryptedFilenameIfExists(potentiallyEncryptedFilename);
            var fileType = GetFileType(potentiallyEncryptedFilename);
            switch (fileType)
            {
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.EncryptedXsltTransform:
                    break;
                default:
                    throw new Exception("Invalid file type : " + Path.GetFileName(potentiallyEncryptedFilename));
            }
            return XDocument.Load(GetXmlReaderFromEncryptedFile(potentiallyEncryptedFilename));
        }

        internal static XPathDocument GetXPathDocumentFromEncryptedFile(string potentiallyEncryptedFilename)
        {
            potentiallyEncryptedFilename = GetEncryptedFilenameIfExists(potentiallyEncryptedFilename);
            var fileType = GetFileType(potentiallyEncryptedFilename);
            switch (fileType)
            {
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.EncryptedXsltTransform:
                    break;
                default:
                    throw new Exception("Invalid file type : " + Path.GetFileName(potentiallyEncryptedFilename));
            }
            // DTD declarations are parsed instead of rejected, as the default settings would do.
            // The null resolver still keeps external DTDs and entities from being fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
            return new XPathDocument(XmlReader.Create(GetMemoryStreamFromEncryptedFile(potentiallyEncryptedFilename), settings));
        }

        /// <summary>
        /// Returns the whole content as text. StreamReader detects the encoding from a byte order
        /// mark and otherwise reads UTF-8, and disposing the reader also disposes the stream.
        /// </summary>
        internal static string GetStringFromEncryptedFile(string potentiallyEncryptedFilename)
        {
            potentiallyEncryptedFilename = GetEncryptedFilenameIfExists(potentiallyEncryptedFilename);
            var fileType = GetFileType(potentiallyEncryptedFilename);
            switch (fileType)
            {
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.EncryptedXsltTransform:
                    break;
                default:
                    throw new Exception("Invalid file type : " + Path.GetFileName(potentiallyEncryptedFilename));
            }
            using (var streamReader = new StreamReader(GetMemoryStreamFromEncryptedFile(potentiallyEncryptedFilename)))
            {
                return streamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes the decrypted content of an encrypted file beside it under the name from
        /// GetDestinationFilename, e.g. "report.FPSEnc" to "report.xlsx". Plain types and Undefined
        /// names are rejected with an exception.
        /// </summary>
        internal static void DecryptToNewFile(string filename, bool overwrite)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Missing sourcefile", filename);
            }
            FileTypeEnum filetype = GetFileType(filename);
            string destinationFilename = GetDestinationFilename(filename);
            switch (filetype)
            {
                case FileTypeEnum.UnencryptedSpreadsheet:
                case FileTypeEnum.UnencryptedXmlDocument:
                case FileTypeEnum.UnencryptedXsltTransform:
                case FileTypeEnum.UnencryptedPngImage:
                    throw new Exception("Invalid file type for decryption: " + filetype);

                case FileTypeEnum.EncryptedSpreadsheet:
                case FileTypeEnum.EncryptedXmlDocument:
                case FileTypeEnum.EncryptedXsltTransform:
                case FileTypeEnum.EncryptedPngImage:
                    // Decryption runs before the destination is touched, so if it fails, an
                    // existing destination file stays in place.
                    using (MemoryStream ms = GetMemoryStreamFromEncryptedFile(filename))
                    {
                        if (File.Exists(destinationFilename))
                        {
                            if (overwrite)
                            {
                                // The old file must be removed first because FileMode.CreateNew
                                // throws when the file already exists.
                                File.Delete(destinationFilename);
                            }
                            else
                            {
                                throw new Exception("File already exists, overwrite not set");
                            }
                        }
                        using (FileStream output = new FileStream(destinationFilename, FileMode.CreateNew))
                        {
                            // WriteTo copies the whole buffer, whatever the stream's position.
                            ms.WriteTo(output);
                            output.Close();
                        }
                        break;
                    }

                // Poz files are written the same way, to the name with .Poz removed, e.g.
                // "notes.txt.Poz" to "notes.txt".
                case FileTypeEnum.EncryptedPozFile:
                    using (MemoryStream ms = GetMemoryStreamFromEncryptedFile(filename))
                    {
                        if (File.Exists(destinationFilename))
                        {
                            if (overwrite)
                            {
                                File.Delete(destinationFilename);
                            }
                            else
                            {
                                throw new Exception("File already exists, overwrite not set");
                            }
                        }
                        using (FileStream output = new FileStream(destinationFilename, FileMode.CreateNew))
                        {
                            ms.WriteTo(output);
                            output.Close();
                        }
                    }
                    break;

                default:
                    throw new Exception("Unhandled file type for decryption: " + filename);
            }
        }

        /// <summary>
        /// Undefined is the first member, so it has the value 0 and is the default of the type.
        /// </summary>
        internal enum FileTypeEnum
        {
            Undefined,
            UnencryptedSpreadsheet,
            EncryptedSpreadsheet,
            UnencryptedXmlDocument,
            EncryptedXmlDocument,
            UnencryptedXsltTransform,
            EncryptedXsltTransform,
            UnencryptedPngImage,
            EncryptedPngImage,
            EncryptedPozFile
        }
    }
}
