using System;
using System.IO;
using Microsoft.SPOT.IO;

namespace SWModules
{
    /// <summary>
    /// The state a mission was in, kept in a small file on the SD card ("cpfstate.txt": the state's
    /// name or number) so that a restart can resume it
    /// </summary>
    public static class ConfigurationMemory
    {
        public const string stateFileName = "cpfstate.txt";

        /// <summary>
        /// Restores the saved state into SV.CurrentState if one is there
        /// </summary>
        /// <returns>true when a saved state was restored</returns>
        public static bool Load()
        {
            try
            {
                string path = Path.Combine(new VolumeInfo("SD").RootDirectory, stateFileName);
                if (!File.Exists(path))
                    return false;

                // Enum.Parse accepts the name or a number, and a number outside the enum parses
                // too, hence the range check.
                CPFStates state = (CPFStates)Enum.Parse(typeof(CPFStates), File.ReadAllText(path).Trim());
                if (state < CPFStates.SM_Not_Running || state >= CPFStates.cpfStatesLength)
                    return false;

                SV.CurrentState = state;
                return true;
            }
            catch
            {
                // A missing card, unreadable file or unknown name all mean no saved state.
                return false;
            }
        }
    }
}
