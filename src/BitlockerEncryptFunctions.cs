/*
 * Records one drive's letter, id, recovery key and fixed password by appending them as four lines
 * to a text file, after making sure the directory and the file exist. It then prints the file's
 * full contents to the console. Log messages go through the Logging instance passed to the
 * constructor.
 */
using System;
using System.IO;
using System.Management;
using Tulpep.Boardgent.Utils.Entities;

namespace Tulpep.Boardgent.Utils
{
    public class BitlockerEncryptFunctions
    {
        private Logging _logging;
        public BitlockerEncryptFunctions(Logging logging)
        {
            _logging = logging;
        }

        /// <summary>
        /// Write in file
        /// </summary>
        /// <remarks>
        ///  <para>Prints in file: Drive letter, the drive Id, the Recovery key and Fixed bitlocker password</para>
        /// </remarks>
        public string writeTxt(String path, String file, String letther, String ID, String key, String pwdFixedBitlocker)
        {
            // This check only logs. The method carries on, and CreateDirectory does nothing when
            // the directory already exists.
            if (Directory.Exists(path))
            {
                _logging.Error("That path exists already.");
            }

            // Try to create the directory.
            Directory.CreateDirectory(path);
            // GetCreationTime gives the directory's real creation time, so for an existing
            // directory the logged time is an earlier one.
            _logging.Info($"The directory was created successfully at {Directory.GetCreationTime(path)}.");
            // The file path is used as given and is not joined with path.
            if (!File.Exists(file))
            {
                using (var f = File.CreateText(file))
                {
                }
            }

            // Appends, so each call adds four more lines. After two calls the file holds eight
            // lines.
            using (StreamWriter w = File.AppendText(file))
            { 
                w.WriteLine(letther);
                w.WriteLine(ID);
                w.WriteLine(key);
                w.WriteLine(pwdFixedBitlocker);
            }

            // Open and read the file.
            using (StreamReader r = File.OpenText(file))
            {
                string line = "";
                while ((line = r.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                }
            }
            Console.WriteLine();


            // The result is this fixed string, whatever was written.
            return "dd";
        }

    }
}
