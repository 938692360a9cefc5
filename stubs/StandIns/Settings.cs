// Stand-in settings: read from environment variables (CPF_SD, CPF_SEAFLOOR_DBAR, ...). Not part of the float's code.
using System;

namespace StandIns
{
    public static class Settings
    {
        public static string Get(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
