namespace BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser
{
    /// <summary>
    /// Movement of the Syringe Dispenser Stepper motor is either Default, or can be Reversed. When setting
    /// this property on the machine constants serial/Json file, it is determined via the configurator software tool
    /// which direction on the AllMotion stepper gives syringe filling movements, and which direction gives syringe push
    /// movements. Since this value is not clearly documented in the AllMotion documentation set, this value is used
    /// to parametrically adjust the build to allow different Dispenser + Robot assemblies to function with the
    /// Zensaza / Commander / Behavior tree layers to be source-code compatible without rebuild.
    /// </summary>
    public enum DirectionOfRotation
    {
        /// <summary>
        /// Default is value 0, so an unset value means no reversal.
        /// </summary>
        Default,
        Reversed,
    }
}
