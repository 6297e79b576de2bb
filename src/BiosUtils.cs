/*
 * Reads the machine's manufacturer through WMI and uses it to pick per-vendor behaviour: registry
 * value names for a default BIOS password, and a vendor-specific PowerShell WMI query that reports
 * whether a BIOS admin or setup password is set. The manufacturer is kept in a static field that
 * the constructor fills, so every other method depends on a BiosUtils having been constructed
 * first. It also reads the last boot time, and it scans ".out.log" files in a folder for
 * successful BIOS password changes to build a history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tulpep.Boardgent.Utils.Entities;
using Tulpep.Boardgent.Utils.Helpers;

namespace Tulpep.Boardgent.Utils
{
    public class BiosUtils
    {
        private Logging _logging;
        /// <summary>
        /// Runs the vendor PowerShell queries in ValidateIfBIOSHasPassword.
        /// </summary>
        private CommandExecutor _commandExecutor;
        /// <summary>
        /// Static, so every instance shares it and the latest constructor run overwrites it; it
        /// stays empty until a constructor finds exactly one Win32_ComputerSystem instance.
        /// </summary>
        private static String Vendor = String.Empty;

        public BiosUtils(Logging logging)
        {
            _logging = logging;
            _commandExecutor = new CommandExecutor();

            using (var mos = new System.Management.ManagementClass("Win32_ComputerSystem"))
            {
                using (var moc = mos.GetInstances())
                {
                    // With zero or several instances the vendor is left unchanged, which is the
                    // empty string if no earlier instance set it.
                    if (moc.Count == 1)
                    {
                        var mo = moc.OfType<System.Management.ManagementObject>().FirstOrDefault();
                        if (mo != null)
                        {
                            Vendor = mo["Manufacturer"].ToString();
                        }
                    }
                }
            }

            _logging.Debug("PC Vendor is: " + Vendor);
        }

        public String GetCurrentVendor()
        {
            return Vendor;
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpper and uses the same four names as the
        /// switches below; an empty vendor gives false.
        /// </summary>
        public Boolean VendorIsSupperted()
        {
            var vendorUpper = Vendor.ToUpper();

            return vendorUpper == "DELL INC." || vendorUpper == "LENOVO" || vendorUpper == "HP" || vendorUpper == "HEWLETT-PACKARD";
        }

        public String GetDefaultPasswordFromRegistry()
        {
            String passwordValue;

            // An unsupported or empty vendor throws rather than returning null, so callers should
            // check VendorIsSupperted first.
            switch (Vendor.ToUpper())
            {
                case "DELL INC.":
                    passwordValue = RegKeys.GetBoardgentRegistrySetting("PasswordComputerBIOSDell", @"\Bios")?.ToString();
                    break;
                case "LENOVO":
                    passwordValue = RegKeys.GetBoardgentRegistrySetting("PasswordComputerBIOSLenovo", @"\Bios")?.ToString();
                    break;
                case "HP":
                case "HEWLETT-PACKARD":
                    passwordValue = RegKeys.GetBoardgentRegistrySetting("PasswordComputerBIOSHp", @"\Bios")?.ToString();
                    break;
                default:
                    throw new Exception("Invalid vendor");
            }

            // Falls back to the shared "PasswordByDefault" value when the vendor value is missing,
            // empty or whitespace; the result can still be null if both are absent.
            if (String.IsNullOrWhiteSpace(passwordValue))
            {
                passwordValue = RegKeys.GetBoardgentRegistrySetting("PasswordByDefault", @"\Bios")?.ToString();
            }

            return passwordValue;
        }

        /// <summary>
        /// Output carries the raw command text when getRealResult is true; otherwise it gets a
        /// status prefix at the end of the method.
        /// </summary>
        public PasswordInBios ValidateIfBIOSHasPassword(Boolean getRealResult = false)
        {
            PasswordInBios result = new PasswordInBios();

            switch (Vendor.ToUpper())
            {
                case "DELL INC.":
                    var dellResponse = _commandExecutor.ExecutePowershellCommand("(gwmi -Class dcim_biospassword -Namespace root\\dcim\\sysman | Where-Object AttributeName -eq 'AdminPwd').IsSet");
                    // Any stderr text, or no stdout at all, counts as an error; the stderr is
                    // exposed only when getRealResult is true.
                    if (dellResponse.StdError.Length > 0 || dellResponse.StdOutput.Length < 1)
                    {
                        result.HasError = true;
                        result.Output = getRealResult ? dellResponse.StdError : "Error";
                    }
                    else
                    {
                        result.Output = dellResponse.StdOutput;

                        // Only "true" or "false" in any letter case are accepted; any other text
                        // marks an error and keeps the raw output.
                        if (dellResponse.StdOutput.ToLower() == "true")
                        {
                            result.HasPassword = true;
                        }
                        else if (dellResponse.StdOutput.ToLower() == "false")
                        {
                            result.HasPassword = false;
                        }
                        else
                        {
                            result.HasError = true;
                        }
                    }
                    break;
                case "LENOVO":
                    var lenovoResponse = _commandExecutor.ExecutePowershellCommand("(gwmi -Class Lenovo_BiosPasswordSettings -Namespace root\\wmi).PasswordState");
                    if (lenovoResponse.StdError.Length > 0 || lenovoResponse.StdOutput.Length < 1)
                    {
                        result.HasError = true;
                        result.Output = getRealResult ? lenovoResponse.StdError : "Error";
                    }
                    else
                    {
                        result.Output = lenovoResponse.StdOutput;

                        // The two lists split the accepted PasswordState values into password-set
                        // and no-password; a value in neither list marks an error.
                        var newPasswordValues = new String[] { "2", "3", "6", "7", "66", "67", "70", "71" };
                        var removePasswordValues = new String[] { "0", "1", "4", "5", "64", "65", "68", "69" };

                        if (newPasswordValues.Contains(lenovoResponse.StdOutput.ToLower()))
                        {
                            result.HasPassword = true;
                        }
                        else if (removePasswordValues.Contains(lenovoResponse.StdOutput.ToLower()))
                        {
                            result.HasPassword = false;
                        }
                        else
                        {
                            result.HasError = true;
                        }
                    }
                    break;
                case "HP":
                case "HEWLETT-PACKARD":
                    var hpResponse = _commandExecutor.ExecutePowershellCommand("(Get-WmiObject -Namespace root/hp/InstrumentedBIOS -Class HP_BIOSSetting | Where-Object {($null\u00A0-ne $_.Name) -and ($_.Name -eq\u00A0'Setup Password')}).IsSet");
                    if (hpResponse.StdError.Length > 0 || hpResponse.StdOutput.Length < 1)
                    {
                        result.HasError = true;
                        result.Output = getRealResult ? hpResponse.StdError : "Error";
                    }
                    else
                    {
                        result.Output = hpResponse.StdOutput;

                        // Unlike Dell, this query is read as "1" or "0" rather than true or false.
                        if (hpResponse.StdOutput.ToLower() == "1")
                        {
                            result.HasPassword = true;
                        }
                        else if (hpResponse.StdOutput.ToLower() == "0")
                        {
                            result.HasPassword = false;
                        }
                        else
                        {
                            result.HasError = true;
                        }
                    }
                    break;
                // An unknown or empty vendor runs no command and reports "Vendor Error".
                default:
                    result.HasError = true;
                    result.Output = "Vendor Error";
                    break;
            }

            if (!getRealResult)
            {
                // Example: Dell stdout "True" gives HasPassword true and Output "True:True"; a
                // failed query gives "IR:Error"; unrecognised stdout "x" gives "IR:x".
                result.Output = (result.HasError ? "IR" : result.HasPassword.ToString()) + ":" + result.Output;
            }

            return result;
        }

        /// <summary>
        /// The bool is false when the boot time is later than the local current time.
        /// </summary>
        public Tuple<bool, DateTime> GetSystemStartDate()
        {
            // Stays MaxValue if the query returns no rows, which the check below then reports as
            // invalid.
            DateTime systemStart = DateTime.MaxValue;

            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(new System.Management.SelectQuery("SELECT * FROM Win32_OperatingSystem WHERE Primary='true'")))
            {
                using (var results = searcher.Get())
                {
                    foreach (System.Management.ManagementObject result in results)
                    {
                        // If several rows come back, the last one wins.
                        systemStart = System.Management.ManagementDateTimeConverter.ToDateTime(result["LastBootUpTime"]?.ToString());
                        result.Dispose();
                    }
                }
            }

            if (systemStart.CompareTo(DateTime.Now) > 0)
            {
                _logging.Error(String.Format("Invalid current startup date: {0}", systemStart));
                return new Tuple<bool, DateTime>(false, systemStart);
            }

            return new Tuple<bool, DateTime>(true, systemStart);
        }

        /// <summary>
        /// Returns null when no file name contains ".out.log" or when listing the directory throws,
        /// for example when the path is missing.
        /// </summary>
        public List<String> GetOutputLogPathsOrdered(String path)
        {
            try
            {
                var files = System.IO.Directory.GetFiles(path).Where(x => x.Contains(".out.log")).ToList();

                if (files.Count < 1)
                {
                    return null;
                }

                // Matches names that end in a single digit before ".out.log", such as
                // "x.1.out.log"; the first file that does not match is treated as the unnumbered
                // log.
                var rgx = new System.Text.RegularExpressions.Regex(@"\.[0-9]\.out\.log$");
                var first = files.FirstOrDefault(x => !rgx.IsMatch(x));

                // Only that one unnumbered file is pulled out, so it can be appended after the
                // sort.
                files.Remove(first);

                // Sorting is on the whole path string, descending. Example: x.out.log, x.1.out.log
                // and x.2.out.log come out as x.2, x.1, then x.out.log.
                files = files.OrderByDescending(x => x).ToList();

                if (first != null)
                    files.Add(first);

                return files;
            }
            catch
            {
                _logging.Error("Error getting logs from path " + path);
            }

            return null;
        }

        /// <summary>
        /// Entries are returned in the reverse of scan order, and an empty list is returned when no
        /// logs are found.
        /// </summary>
        public List<String> GetBiosPasswordHistory(String logsPath)
        {
            _logging.Debug("Logs path: " + logsPath);

            var files = GetOutputLogPathsOrdered(logsPath);
            if (files == null)
            {
                _logging.Error("No output logs found");
                return new List<string>();
            }

            var fileHelper = new FileHelper(_logging);
            var result = new List<string>();

            foreach (var file in files)
            {
                _logging.Debug("Analyzing " + file);

                var lines = fileHelper.GetLinesFromOpenTextFile(file);
                for (Int32 i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Contains("BIOS Password changed successfully"))
                    {
                        //Verify if last configuration was success
                        if ((i >= 1 && (lines[i - 1].Contains("BIOS Result change password True") ||
                            lines[i - 1].Contains("BIOS Change password result True"))) ||
                            (i >= 3 && lines[i - 3].Contains("Fallback BIOS Change password result True")))
                        {
                            var passwordChanged = lines[i].Replace("BIOS Password changed successfully", "");
                            // The password is taken as the last space-separated token of the line,
                            // and the text before it becomes the date part. Example: "T BIOS
                            // Password changed successfully P" gives "T | P".
                            var splittedTime = lines[i].Split(' ');
                            var passwordUsed = splittedTime[splittedTime.Length - 1].Trim();
                            var date = passwordChanged.Replace(passwordUsed, "").Trim();

                            result.Add(date + " | " + passwordUsed);
                        }
                    }
                }
            }

            _logging.Debug(String.Format("{0} passwords found", result.Count));

            // Flips the order built from the file order and the line order, so the entry found
            // last comes first.
            result.Reverse();

            return result;
        }
    }
}
