/*
 * Assigns fixed integer identifiers to the calibration and alignment routines. Measurement classes
 * cast a member to int in their CalTestAlgorithm attribute. The user flatness classes do this with
 * UserFlatnessA (807) and UserFlatnessB (808).
 */
namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Values are int and are grouped by hundreds with gaps between groups, so no code may assume
    /// they are contiguous. Several names share one value.
    /// </summary>
    public enum RFSystemAlignmentsEnum
    {
        PadbTester = 99,

        ArrayDefault = 100,

        Abus = 101,

        RefAbus = 110,
        RefMezzAbus = 115,

        RefMuatTankTrim = 120,

        RefTimeBaseFreq = 130,
        RefTimeBaseFreqRP = 131,

        /// <summary>
        /// The RP variants in this group and the one above take the next integer after the name
        /// without the suffix.
        /// </summary>
        Ref100MHzKv = 140,
        Ref100MHzKvRP = 141,
        Ref100MHzKvCurve = 142,
        Ref100MHzKvCurveRP = 143,

        Ref300MHzOutputPower = 150,
        Ref300MHzOutputPowerPmVsAbus = 151,

        RefMezzH4OutputPower = 160,

        RefMezzDroAdjust = 165,
        RefMezzDroKv = 166,
        RefMezzDroKvCurve = 167,

        RefMezzPllPhaseOffset = 168,

        AbsoluteFreqVerify = 170,

        RefExtRefIn = 180,
        RefSyncInRef = 181,

        AclPretune = 190,
        /// <summary>
        /// AclPretuneAndSensitivity has the same value, 190, as AclPretune, so the two compare
        /// equal and a stored 190 cannot tell them apart; Enum.ToString on it may return either
        /// name.
        /// </summary>
        AclPretuneAndSensitivity = 190,
        AclPretuneErrorVerify = 191,
        AclVcoBiasVref = 192,
        AclFover2Characterization = 193,
        AclAmplPretune = 195,
        /// <summary>
        /// AclFeedForwardAlc shares 195 with AclAmplPretune, with the same effect as the 190 pair
        /// above.
        /// </summary>
        AclFeedForwardAlc = 195,

        BandswitchPhaseOffset = 202,

        SpurSearch = 203,
        SpurTest = 204,
        SpurTestExtSource = 205,

        PresetLoop = 210,

        M20xPower = 300,

        M40xCalArrayPort = 301,

        ModLinearity = 400,
        OpenLoopAmplitudeWithSA = 401,
        OpenLoopAmplitudeAndPhaseWithDigitizer = 402,
        OpenLoopAbsoluteAmplitude = 403,
        OpenLoopAbsoluteAmplitudeInternal = 404,
        OpenLoopPowerAlignment = 405,
        OutputAttenReferenceState = 406,
        OutputAttenAmplitudeWithSA = 407,
        OpenLoopAmplitudeWithNA = 408,
        OutputAttenAmplitudeWithNA = 409,
        OutputAttenReferenceStateWithNA = 410,

        AlcDetectorLinearity = 501,
        AlcDetectorFlatness = 502,
        AlcDetectorGainControlDataCollections = 503,
        DataPackFreqsGenerator = 504,

        ExtModInputs = 600,
        LfOutput = 601,
        GriffinCse = 602,
        ExtModInputsWithFg = 603,

        CalPathDelay = 700,
        CalAttenDelay = 701,
        CalPulseFineDelay = 710,

        PowerVerifyA = 801,
        PowerVerifyB = 802,
        PowerSensorZeroA = 803,
        PowerSensorZeroB = 804,
        PowerSensorCalA = 805,
        PowerSensorCalB = 806,

        //User Flatness
        UserFlatnessA = 807,
        /// <summary>
        /// 808 is the algorithm id that the UserFlatnessB subclass registers.
        /// </summary>
        UserFlatnessB = 808,

        LogCalArrays = 900,
        HardwareSettingsCheck = 901,
        PhaseAccuracyCheck = 902,

        PhaseFlatness = 997,
        SwitchingSpeedConcept = 998,
        ImpulseResponse = 999,

        CalSavePowerFactoryDefaults = 9990,
        CalRestore = 9995,
        CalBackup = 9999

    }//End RFSystemAlignmentsEnum.
}
