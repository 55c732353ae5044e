namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// The digital outputs that a GPIO service drives as PWM signals (OutputDigitalEnum.PwmSignal1
    /// and PwmSignal2); a PWM read returns one entry per member.
    /// </summary>
    public enum OutputDigitalPwmEnum
    {
        PwmSignal1,
        PwmSignal2
    }
}
