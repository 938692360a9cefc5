/*
 * Keeps the current, next and previous CPFStates values as static fields and maps each state to a
 * StateBase handler object. The static constructor runs initStateMachine before any member is
 * first used. That fills the handler table and starts all three states at the enum's default
 * value. Callers read CurrentStateObj to get the handler for the current state. Setting
 * CurrentState saves the old value in PastState so the move can be reversed.
 */
namespace CPF {
    using System;
    using System.IO.Ports;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;
    using MissionClasses;
    using Microsoft.SPOT.IO;

    public static class StateMachine
    {
        private static CPFStates currentState;
        private static CPFStates nextState;
        private static CPFStates pastState;

        //save off current state so we can reverse it
        public static CPFStates CurrentState
        {
            get
            {
                return StateMachine.currentState;
            }

            set
            {
                // Only an in-range value (0 to TotalStates-1) moves the old state into pastState.
                // An out-of-range value is still stored in currentState but leaves pastState
                // unchanged.
                if ((int)value >= 0 && ((int)value <= (int)(CPFStates.TotalStates-1)))
                {
                    StateMachine.pastState = StateMachine.currentState;
                }
                StateMachine.currentState = value;
            }
        }

        /// <summary>
        /// Handler table indexed by the integer value of CPFStates, with TotalStates used as the
        /// count, so there is one slot per state below it.
        /// </summary>
        public static StateBase [] cpfState = new StateBase[(int)CPFStates.TotalStates];

        public static StateBase CurrentStateObj
        {
            get
            {
                // Indexes the table directly, so a currentState outside 0..TotalStates-1 throws
                // IndexOutOfRangeException here.
                return cpfState[(int)StateMachine.currentState];
            }

            set
            {
                
            }
        }

        // need next state so we can delay arrival into state with light without assuming that we can destructively write the state memory
        //  intended for surface ops
        public static CPFStates NextState
        {
            get
            {
                return StateMachine.nextState;
            }

            set
            {
                // Out-of-range values are ignored and the previous nextState is kept.
                if ((int)value >= 0 && ((int)value <= (int)(CPFStates.TotalStates-1)))
                {
                    StateMachine.nextState = value;
                }
            }
        }

        public static CPFStates PastState
        {
            get
            {
                return StateMachine.pastState;
            }

            set
            {
                if((int)value >= 0 && (int)value <= (int)(CPFStates.TotalStates-1))  
                {
                    StateMachine.pastState = value;
                }
            }
        }

        static StateMachine()
        {
            initStateMachine();
        }

        static void initStateMachine()
        {
            // default(CPFStates) is whichever enum member has value 0.
            currentState = default(CPFStates);
            pastState = default(CPFStates);
            nextState = default(CPFStates);
            // Both Init_SM_Not_Running and Init_Mission get an InitMission handler that differs
            // only in its name string. A slot not assigned below stays null, and CurrentStateObj
            // returns null for it.
            cpfState[(int)CPFStates.Init_SM_Not_Running] = new InitMission(String.Concat("SM Not Running"));
            cpfState[(int)CPFStates.Init_Mission] = new InitMission(String.Concat("Init Mission"));
            cpfState[(int)CPFStates.Init_Profile] = new InitProfile(String.Concat("Init Profile"));
            cpfState[(int)CPFStates.Descend] = new Descend(String.Concat("Descend"));
            cpfState[(int)CPFStates.Ascend] = new Ascend(String.Concat("Ascend"));
            cpfState[(int)CPFStates.SurfaceOpsSetBellows] = new SurfaceOpsSetBellows(String.Concat("Surface Ops Set Bellows"));
            cpfState[(int)CPFStates.SurfaceOps] = new SurfaceOps(String.Concat("Surface Ops"));
            cpfState[(int)CPFStates.Pre_Mission_Delay] = new PreMissionDelay(String.Concat("Pre-Mission Delay"));
            cpfState[(int)CPFStates.Dump_CP_Data] = new DumpCPData(String.Concat("Dump CP Data"));
            cpfState[(int)CPFStates.AB_Retract_Fast] = new ABRetractFast(String.Concat("AB Retract Fast"));
            cpfState[(int)CPFStates.Retract_Slow] = new ABRetractSlow(String.Concat("AB Retract Slow"));
            cpfState[(int)CPFStates.Park] = new Park(String.Concat("Park"));
            cpfState[(int)CPFStates.Anchor] = new Anchor(String.Concat("Anchor"));
            cpfState[(int)CPFStates.DeAnchor] = new DeAnchor(String.Concat("DeAnchor"));
            cpfState[(int)CPFStates.Start_CPMode] = new StartCPMode(String.Concat("Start CP Mode"));
            cpfState[(int)CPFStates.RecoveryMode] = new RecoveryMode(String.Concat("RecoveryMode"));
            cpfState[(int)CPFStates.Exit] = new Exit(String.Concat("Exit"));
        }
    };
}
