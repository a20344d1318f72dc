namespace HorizonShippingApp
{
    /// <summary>
    /// Values are the unit byte at offset 1 of a scale report, cast without checking. A byte not
    /// listed here gives an unnamed value, and ConvertWeight then sets no weight, so only the
    /// status is posted.
    /// </summary>
    public enum HidScaleUnit
    {
        Milligram = 1,
        Gram = 2,
        Kilogram = 3,
        Ounce = 11,
        Pound = 12,
    };

    // 	Status codes
    // 
    // Fault - Device will return fault until it determines 
    //   its state is normal. Vibration, mishandling, and ESD may cause this fault. 
    //   If Fault persists after cycling both the meter and connected peripheral, call for service.
    // Stable At Zero - Weight on Scale in zero  position. Scale should display weight of 0
    // In Motion - Unstable Weight Scale has observed a change in the weight of the measured 
    //   load greater than level that would trip the out of motion status.
    // Stable - Scale has observed a stable weight of the measured load.
    // Stable Under Zero - The Scale has observed a stable weight of the measured load that is below zero (Large variations in barometric pressure).
    // Over Weight - Stable Over Weight. Load on scale has exceeded rated capacity. The scale weight value is returned as "OL"
    // Requires Calibration - Scale has been turned on outside temp/humidity operating ranges. Take item off scale, remove batteries for 15 seconds, replace batteries and turn on. Scale should recalibrate, if the problem persists, you should call for service.
    // Requires Re-zeroeing - Scale requires to be zeroed. 
    public enum HidScaleStatus
    {
        /// <summary>
        /// Values are the status byte at offset 0 of a scale report, cast directly by ParseSample.
        /// </summary>
        Fault = 0x01,
        StableAtZero = 0x02,
        InMotion = 0x03,
        Stable = 0x04,
        /// <summary>
        /// This is the only status for which ParseSample negates the weight.
        /// </summary>
        StableUnderZero = 0x05,
        OverWeight = 0x06,
        RequiresCalibration = 0x07,
        RequiresRezeroing = 0x08
    };
}
