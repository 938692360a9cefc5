namespace SWModules{
    /// <summary>
    /// enum CPFStates
    /// Occupies a partial key item for establishing the method table that runs in MissionClass
    /// </summary>
    public enum CPFStates
    {
        /// <summary>
        /// Numbering starts at 1 so zero is no state; cpfStatesLength must stay last, as Load
        /// checks against it.
        /// </summary>
        SM_Not_Running = 1,
        Init_Mission,
        Init_Profile,
        Descend,
        Ascend,
        Start_of_Surface_Ops,
        Surface_Ops,
        PreMission_Delay,
        Dump_CP_Data,
        ABD_Fast,
        ABD_Slow,
        Park,
        Anchor,
        DeAnchor,
        StartCPMode,
        Recovery,
        Exit,
        cpfStatesLength
    }
}
