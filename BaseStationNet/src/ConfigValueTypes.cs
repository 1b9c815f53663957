/*
 * Gives each device configuration setting a fixed 32-bit numeric identifier. Most members take the
 * previous member's value plus one, and a few explicit values skip numbers or begin a separate
 * range.
 */
using System;

namespace BaseStationNet
{
    public enum ConfigValueTypes : Int32
    {
        /// <summary>
        /// Because most values are implicit, inserting, removing or reordering a member here shifts
        /// the number of every implicit member after it.
        /// </summary>
        ConfigValue_None = 0,
        ConfigValue_CalibrationZeroAdcValue,
        ConfigValue_CalibrationMaxLoadAdcValue,
        ConfigValue_CalibrationMaxLoadEngineeringValue,
        ConfigValue_FriendlyName,
        ConfigValue_OverloadLimitValue,
        ConfigValue_NetworkName,
        ConfigValue_PeakReading,
        ConfigValue_Overloaded,
        ConfigValue_PeakReadingDate,
        ConfigValue_ReadingFrequencyCs,
        ConfigValue_LogFrequencyCs,
        ConfigValue_TransmissionFrequencyCs,
        ConfigValue_CalibrationInfo,
        ConfigValue_CalibrationAdcValues,
        ConfigValue_CalibrationEngineeringValues,
        ConfigValue_Logging,
        ConfigValue_Flags_Old_Deprecated,
        ConfigValue_Speeds,
        ConfigValue_LogFileName,
        ConfigValue_LogFileNumber,
        ConfigValue_AmplifierGain,
        ConfigValue_Flags_Bridge,
        ConfigValue_Flags_DataLogging,
        ConfigValue_Flags_PowerDown,
        ConfigValue_CalibrationAdcValues2,
        ConfigValue_ReadingFrequencyMs,

        /// <summary>
        /// Counting continues from ConfigValue_ReadingFrequencyMs at 26, so this member is 27 and
        /// ConfigValue_BluetoothFriendlyName is 31.
        /// </summary>
        ConfigValue_LcdMenu_Brightness,
        ConfigValue_LcdMenu_DisplayUnitIndex,
        ConfigValue_LcdMenu_ScreenSaverTimeoutS,
        ConfigValue_LcdMenu_Colour,
        ConfigValue_BluetoothFriendlyName,
        /// <summary>
        /// The explicit 33 leaves 32 unused.
        /// </summary>
        ConfigValue_RlmMicroMetresPerClick = 33,
        ConfigValue_Device_HazardousArea = 34,
        ConfigValue_Device_ThreeBatteries = 35,
        /// <summary>
        /// The jump to 39 skips 36 to 38, and the members that follow count on from it, so
        /// ConfigValue_NumOverSamplingPoints is 44.
        /// </summary>
        ConfigValue_Device_TransmitterType = 39,
        ConfigValue_MultiplicationFactorInThousandths,
        ConfigValue_Device_TransmitsInThousandths,
        ConfigValue_Device_Smoothing,
        ConfigValue_LogFrequencyMs,
        ConfigValue_NumOverSamplingPoints,


        /// <summary>
        /// Blank lines do not affect numbering: this is 45, and ConfigValue_BootloaderVersion ends
        /// the run at 53.
        /// </summary>
        ConfigValue_WaduSettings,
        ConfigValue_AnalogueOutputSettings,

        ConfigValue_StreamingSettings,

        ConfigValue_ImuTarePitch,
        ConfigValue_ImuTareRoll,
        ConfigValue_ImuTareYaw,
        ConfigValue_IsTared,
        
        ConfigValue_BootloaderType,
        ConfigValue_BootloaderVersion,
        


        /// <summary>
        /// A separate range starts at 129, and ConfigValue_Handheld_Branding is 130.
        /// </summary>
        ConfigValue_Handheld_LoggingEnabled = 129,
        ConfigValue_Handheld_Branding,
    };
}
