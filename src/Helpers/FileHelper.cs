/*
 * File utilities that log failures through the injected Logging and return null instead of
 * throwing. GetLinesFromOpenTextFile reads a whole text file and splits it into lines.
 * CreateNewFile writes lines to a new file named with a timestamp and returns its path.
 * ReadAllBytes drains a BinaryReader into an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tulpep.Boardgent.Utils.Helpers
{
    public class FileHelper
    {
        private Logging _logging;

        public FileHelper(Logging logging)
        {
            _logging = logging;
        }

        public string[] GetLinesFromOpenTextFile(string path)
        {
            try
            {
                string fileContent;
                // FileShare.ReadWrite lets the read succeed while another process still has the
                // file open for writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fs, Encoding.Default))
                    {
                        fileContent = sr.ReadToEnd();
                    }
                }
                // An empty file returns null, the same result as a read error, so callers cannot
                // tell the two apart.
                if (string.IsNullOrEmpty(fileContent))
                {
                    return null;
                }
                // Only '\n' separates lines, so lines from a CRLF file keep a trailing '\r', and
                // content that ends in a newline yields a final empty element.
                return fileContent.Split('\n');
            }
            catch (Exception e)
            {
                var messages = string.Empty;
                var stackTrace = string.Empty;
                // Walks the InnerException chain so the log holds every nested message and stack
                // trace, each block closed by a dashed line.
                while (e != null)
                {
                    messages += e.Message + Environment.NewLine;
                    messages += "-------------" + Environment.NewLine;
                    stackTrace += e.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    e = e.InnerException;
                }
                _logging.Error("\tError opening file: " + messages + "\n\n\tStack trace: " + stackTrace);
                return null;
            }
        }
        public string CreateNewFile(string path, List<string> lines, string fileName, string extention = "txt")
        {
            try
            {
                Directory.CreateDirectory(path);
                // The culture's date text has '/' and ':' swapped for '-' and '.', because neither
                // can appear in a Windows file name; the directory is created first so the write
                // cannot fail on a missing path.
                string newPath = Path.Combine(path, $"{fileName} {DateTime.Now.ToString().Replace('/', '-').Replace(':', '.')}.{extention}");
                File.WriteAllLines(newPath, lines);
                return newPath;
            }
            catch (Exception e)
            {
                var messages = string.Empty;
                var stackTrace = string.Empty;
                while (e != null)
                {
                    messages += e.Message + Environment.NewLine;
                    messages += "-------------" + Environment.NewLine;
                    stackTrace += e.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    e = e.InnerException;
                }
                _logging.Error("\tError writing file: " + messages + "\n\n\tStack trace: " + stackTrace);
                return null;
            }
        }

        public byte[] ReadAllBytes(BinaryReader reader)
        {
            using (var memoryStream = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                // Reads in 4096-byte chunks until Read returns 0; the reader stays open for the
                // caller to dispose.
                while ((read = reader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memoryStream.Write(buffer, 0, read);
                }
                return memoryStream.ToArray();
            }
        }
    }
}
