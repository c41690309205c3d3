/*
 * Exercises EncryptedFileLoader's naming rules, its choice between a plain file and its encrypted
 * sibling, its XML readers and DecryptToNewFile. Every test works on files in a fresh temp
 * directory. Encrypted fixtures are made by zipping the text as a single entry and encrypting it
 * with the key Encryption uses. Reads therefore pass through the real decrypt-and-unzip path and
 * should give back exactly the original text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using FileEncryptionDecryption;
using Ionic.Zip;
using Seltanex.Desktop;
using Xunit;

public class EncryptedFileLoaderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own uniquely named folder.
    /// Dispose then removes that folder recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public EncryptedFileLoaderTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private string PathOf(string name)
    {
        return Path.Combine(_dir, name);
    }

    /// <summary>Zips the text as one entry and encrypts the zip the way Encryption.Decrypt reads it.</summary>
    private string WriteEncrypted(string name, string text)
    {
        // The zip is saved into memory first, so its bytes can be encrypted in one call.
        var zipped = new MemoryStream();
        using (var zip = new ZipFile())
        {
            zip.AddEntry("inner", text);
            zip.Save(zipped);
        }
        // Aes.Create defaults to CBC with PKCS7 padding and a random IV, which matches what
        // Encryption.Decrypt sets and reads.
        using (var aes = Aes.Create())
        using (var encryptor = aes.CreateEncryptor(Encryption.Key, aes.IV))
        {
            var plain = zipped.ToArray();
            var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            // The output is the 16-byte IV followed by the cipher text. For example, a 100-byte
            // zip pads to 112 bytes, giving a 128-byte file.
            var bytes = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(bytes, 0);
            cipher.CopyTo(bytes, aes.IV.Length);
            File.WriteAllBytes(PathOf(name), bytes);
        }
        return PathOf(name);
    }

    private string WritePlain(string name, string text)
    {
        File.WriteAllText(PathOf(name), text);
        return PathOf(name);
    }

    private static string Read(MemoryStream stream)
    {
        // The stream is read from its current position, so these asserts also require the loader
        // to return streams rewound to the start.
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// Each row gives a name, the expected kind, whether that kind is encrypted, and the sibling
    /// name. The rows show that extensions match regardless of case and that both .xls and .xlsx
    /// map to .FPSEnc. An encrypted spreadsheet maps back to .xlsx, .Poz is stripped, and an
    /// undefined kind gets .Poz appended.
    /// </summary>
    [Theory]
    [InlineData("a.xls", "UnencryptedSpreadsheet", false, "a.FPSEnc")]
    [InlineData("a.XLSX", "UnencryptedSpreadsheet", false, "a.FPSEnc")]
    [InlineData("a.FpsEnc", "EncryptedSpreadsheet", true, "a.xlsx")]
    [InlineData("a.xslt", "UnencryptedXsltTransform", false, "a.FPTEnc")]
    [InlineData("a.FPTEnc", "EncryptedXsltTransform", true, "a.xslt")]
    [InlineData("a.xml", "UnencryptedXmlDocument", false, "a.FPXEnc")]
    [InlineData("a.FPXEnc", "EncryptedXmlDocument", true, "a.xml")]
    [InlineData("a.png", "UnencryptedPngImage", false, "a.FPIEnc")]
    [InlineData("a.FPIEnc", "EncryptedPngImage", true, "a.png")]
    [InlineData("pack.zip.Poz", "EncryptedPozFile", true, "pack.zip")]
    [InlineData("notes.txt", "Undefined", false, "notes.txt.Poz")]
    public void NameRulesMapEachKindToItsSibling(string name, string type, bool encrypted, string sibling)
    {
        var file = PathOf(name);
        Assert.Equal(type, EncryptedFileLoader.GetFileType(file).ToString());
        Assert.Equal(encrypted, EncryptedFileLoader.IsEncryptedFileType(file));
        Assert.Equal(PathOf(sibling), EncryptedFileLoader.GetDestinationFilename(file));
        // The sibling keeps whatever directory part the input had, so bare and relative names stay
        // bare or relative.
        Assert.Equal(sibling, EncryptedFileLoader.GetDestinationFilename(name));
        Assert.Equal(Path.Combine("sub", sibling), EncryptedFileLoader.GetDestinationFilename(Path.Combine("sub", name)));
        // The encrypted name is the file itself for encrypted kinds and the sibling otherwise. The
        // unencrypted name works the other way round.
        Assert.Equal(encrypted ? file : PathOf(sibling), EncryptedFileLoader.GetEncryptedFilename(file));
        Assert.Equal(encrypted ? PathOf(sibling) : file, EncryptedFileLoader.GetUnencryptedFilename(file));
    }

    [Fact]
    public void ReadsTheNewerCopy()
    {
        var plain = WritePlain("rates.xml", "plain");
        var encrypted = WriteEncrypted("rates.FPXEnc", "secret");

        // The plain copy is set an hour older, so the encrypted sibling is newer and is read even
        // though the plain path was asked for.
        File.SetLastWriteTime(plain, DateTime.Now.AddHours(-1));
        Assert.Equal("secret", Read(EncryptedFileLoader.GetMemoryStreamFromEncryptedFile(plain)));

        // With equal write times the plain copy wins, so ties go to the unencrypted file.
        File.SetLastWriteTime(encrypted, File.GetLastWriteTime(plain));
        Assert.Equal("plain", Read(EncryptedFileLoader.GetMemoryStreamFromEncryptedFile(plain)));
    }

    [Fact]
    public void ReadingRefusesMissingFilesAndUndefinedTypes()
    {
        // A missing file raises FileNotFoundException. An existing file of undefined kind raises a
        // plain Exception whose message starts with the prefix checked below.
        Assert.Throws<FileNotFoundException>(() => EncryptedFileLoader.GetMemoryStreamFromEncryptedFile(PathOf("none.xml")));
        var undefined = WritePlain("notes.txt", "text");
        var error = Assert.Throws<Exception>(() => EncryptedFileLoader.GetMemoryStreamFromEncryptedFile(undefined));
        Assert.StartsWith("Invalid file type", error.Message);
    }

    [Fact]
    public void XmlReadersReadAnEncryptedDocumentAndRefuseOtherTypes()
    {
        const string xml = "<rates><rate>5</rate></rates>";
        var file = WriteEncrypted("rates.FPXEnc", xml);

        // Each XML form parses the same decrypted text, and the string reader returns that text
        // unchanged.
        Assert.Equal("5", EncryptedFileLoader.GetXmlDocumentFromEncryptedFile(file).SelectSingleNode("/rates/rate").InnerText);
        using (var reader = EncryptedFileLoader.GetXmlReaderFromEncryptedFile(file))
        {
            reader.MoveToContent();
            Assert.Equal("rates", reader.Name);
        }
        Assert.Equal("5", EncryptedFileLoader.GetXDocumentFromEncryptedFile(file).Root.Value);
        Assert.Equal("5", EncryptedFileLoader.GetXPathDocumentFromEncryptedFile(file).CreateNavigator().SelectSingleNode("/rates/rate").Value);
        Assert.Equal(xml, EncryptedFileLoader.GetStringFromEncryptedFile(file));

        // A PNG is refused for string reading even though this fixture holds only short text.
        var png = WritePlain("logo.png", "png");
        var error = Assert.Throws<Exception>(() => EncryptedFileLoader.GetStringFromEncryptedFile(png));
        Assert.StartsWith("Invalid file type", error.Message);
    }

    [Fact]
    public void DecryptToNewFileWritesThePlainCopyBesideTheEncryptedOne()
    {
        var file = WriteEncrypted("rates.FPXEnc", "secret");
        // Passing false works here because no rates.xml exists yet.
        EncryptedFileLoader.DecryptToNewFile(file, false);
        Assert.Equal("secret", File.ReadAllText(PathOf("rates.xml")));

        // For a .Poz package the written file holds the zip entry's text rather than the zip
        // archive itself.
        EncryptedFileLoader.DecryptToNewFile(WriteEncrypted("pack.zip.Poz", "packed"), false);
        Assert.Equal("packed", File.ReadAllText(PathOf("pack.zip")));
    }

    [Fact]
    public void DecryptToNewFileOverwritesOnlyWhenAsked()
    {
        var file = WriteEncrypted("rates.FPXEnc", "secret");
        var existing = WritePlain("rates.xml", "old");

        // When overwriting is refused, the existing plain file is left untouched.
        var error = Assert.Throws<Exception>(() => EncryptedFileLoader.DecryptToNewFile(file, false));
        Assert.Equal("File already exists, overwrite not set", error.Message);
        Assert.Equal("old", File.ReadAllText(existing));

        EncryptedFileLoader.DecryptToNewFile(file, true);
        Assert.Equal("secret", File.ReadAllText(existing));
    }

    [Fact]
    public void DecryptToNewFileRefusesPlainAndMissingSources()
    {
        var plain = WritePlain("rates.xml", "plain");
        // A plain source cannot be decrypted. A missing encrypted source raises
        // FileNotFoundException rather than a type error.
        var error = Assert.Throws<Exception>(() => EncryptedFileLoader.DecryptToNewFile(plain, false));
        Assert.StartsWith("Invalid file type for decryption", error.Message);

        Assert.Throws<FileNotFoundException>(() => EncryptedFileLoader.DecryptToNewFile(PathOf("none.FPXEnc"), false));
    }
}
