namespace SWModules
{
    /// <summary>
    /// Values the state actions return
    /// </summary>
    public static class RetState
    {
        /// <summary>
        /// Values start at 1, so a zero return is neither.
        /// </summary>
        public const int OK = 1;
        public const int Wait = 2;
    }
}
