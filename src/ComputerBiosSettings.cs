/*
 * Holds a computer's BIOS state as settable properties: vendor and model data, three boot order
 * entries, password state, and timestamps of the last and last successful results for password,
 * boot order and admin actions.
 */
using System;

namespace Tulpep.Boardgent.Utils
{
    public class ComputerBiosSettings
    {
        public string LastResult { get; set; }

        /// <summary>
        /// DateTime properties that are never set read as DateTime.MinValue, and bool properties
        /// read as false.
        /// </summary>
        public DateTime LastResultTimeStamp { get; set; }

        public DateTime LastSuccessResultTimeStamp { get; set; }

        public DateTime BootOrderLastResultTimeStamp { get; set; }

        public DateTime BootOrderLastSuccessResultTimeStamp { get; set; }

        public string LastPassword { get; set; }

        public string PasswordInBIOS { get; set; }

        public string Vendor { get; set; }

        public string Model { get; set; }

        public string Serial { get; set; }

        public string BIOSVersion { get; set; }

        public string SMBIOSVersion { get; set; }

        /// <summary>
        /// The boot order is kept as three separate strings for the first, second and third
        /// positions, not as a list.
        /// </summary>
        public string FirstBootOrderSetting { get; set; }

        public string SecondBootOrderSetting { get; set; }

        public string ThirdBootOrderSetting { get; set; }

        public DateTime LastSystemStart { get; set; }

        public bool BiosLocked { get; set; }

        public DateTime InvalidPasswordTimeStamp { get; set; }

        public string PasswordValidation { get; set; }

        public bool RestartRequired { get; set; }

        public string AdminLastResult { get; set; }

        public DateTime AdminLastResultTimeStamp { get; set; }

        public DateTime AdminLastSuccessResultTimeStamp { get; set; }

        public string AgentVersion { get; set; }

        public DateTime LastExecutionTimeStamp { get; set; }

    }
}
