namespace CPF{
    /// <summary>
    /// enum CPFStates
    /// Occupies a partial key item for establishing the method table that runs in MissionClass
    /// </summary>
    public enum CPFStates
    {
        SMNotRunning = 1,
        initMission,
        initProfile,
        descend,
        ascend,
        surfaceOpsSetBellows,
        surfaceOps,
        preMissionDelay,
        dumpCPData,
        ABRetractFast,
        ABRetractSlow,
        park,
        anchor,
        deAnchor,
        startCPMode,
        recoveryMode,
        exit,
        cpfStatesLength
    }
}
