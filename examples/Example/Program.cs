/*
 * Opens a form filled by a console window that logs to Example.log. Once the form is shown, it
 * reports the type of each command-line file, decrypts encrypted ones into a plain copy beside
 * them, and prints the text of the XML and XSLT kinds. Each file has its own try block, so a bad
 * path prints only its message and the loop goes on to the next argument.
 */
using System;
using System.IO;
using System.Windows.Forms;
using FileEncryptionDecryption;
using Seltanex.Updater;

namespace Example
{
    /// <summary>
    /// Hosts a ConsoleWindow in a form and runs the files named on the command line through
    /// EncryptedFileLoader, writing what it does to the console.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var form = new Form { Text = "Example" };
            var consoleWindow = new ConsoleWindow { Dock = DockStyle.Fill, LogFileName = "Example.log" };
            form.Controls.Add(consoleWindow);
            // The files are handled on Shown rather than before Application.Run, so the console
            // window is already on screen when their output arrives.
            form.Shown += (sender, e) => ShowFiles(args);
            Application.Run(form);
        }

        private static void ShowFiles(string[] args)
        {
            foreach (var arg in args)
            {
                try
                {
                    var file = Path.GetFullPath(arg);
                    var fileType = EncryptedFileLoader.GetFileType(file);
                    Console.WriteLine("{0}: {1}", file, fileType);
                    if (EncryptedFileLoader.IsEncryptedFileType(file))
                    {
                        // With false, an existing plain copy makes this throw. The catch then
                        // prints the message, and this file's text printing below is skipped.
                        EncryptedFileLoader.DecryptToNewFile(file, false);
                        Console.WriteLine("Decrypted to " + EncryptedFileLoader.GetDestinationFilename(file));
                    }
                    // Only the text-based kinds are printed here. Spreadsheets, images and zip
                    // packages are typed and, if encrypted, decrypted, but never echoed.
                    switch (fileType)
                    {
                        case EncryptedFileLoader.FileTypeEnum.UnencryptedXmlDocument:
                        case EncryptedFileLoader.FileTypeEnum.EncryptedXmlDocument:
                        case EncryptedFileLoader.FileTypeEnum.UnencryptedXsltTransform:
                        case EncryptedFileLoader.FileTypeEnum.EncryptedXsltTransform:
                            Console.WriteLine(EncryptedFileLoader.GetStringFromEncryptedFile(file));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
