using System;

namespace Tulpep.Boardgent.Utils.Example
{
    /// <summary>
    /// One cycle of the agent for one computer: its directory record, the local administrator
    /// password, the firmware password and boot order, and the encryption of its fixed volumes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var computerName = args.Length > 0 ? args[0] : Environment.MachineName;
            var logging = new Logging(true);
            var activeDirectoryUtils = new ActiveDirectoryUtils(logging);

            var adInformation = activeDirectoryUtils.GetUserAndComputerInfo(computerName);
            if (adInformation == null)
            {
                logging.Error($"Computer {computerName} not found in the directory");
                return 1;
            }
            logging.Info($"Directory record: {adInformation.Item1}");

            new LapsUtils(logging, activeDirectoryUtils).ChangeAdminPasswordAD(adInformation);

            var biosUtils = new BiosUtils(logging);
            if (biosUtils.VendorIsSupperted())
            {
                var biosCommunication = new BiosCommunication(logging, activeDirectoryUtils, biosUtils);
                var validation = biosCommunication.CheckPasswordIsValid(activeDirectoryUtils.GetComputerInfo(computerName));
                logging.Info($"Firmware password valid: {validation.IsValid}");
                if (validation.IsValid)
                {
                    // The boot order goes first: after a password change it waits for a restart.
                    biosCommunication.ModifyBiosBootOrder(activeDirectoryUtils.GetComputerInfo(computerName), validation.AdPassword);
                    biosCommunication.ModifyBiosPassword(activeDirectoryUtils.GetComputerInfo(computerName), validation.AdPassword);
                }
            }

            var volumes = new BitlockerCommunication(logging, activeDirectoryUtils).Listkeys(activeDirectoryUtils.GetComputerInfo(computerName));
            foreach (var volume in volumes)
            {
                logging.Info($"Volume {volume.DriveLetter} protected, recovery key id {volume.DriveId}");
            }
            logging.Info($"Settings in the directory: {TextHelper.ParseComputerSettings(activeDirectoryUtils.GetComputerInfo(computerName).Settings)}");
            return 0;
        }
    }
}
