namespace BioAssemblyBot.Core.DispensingTool.Puredyne
{
    /// <summary>
    /// Modes of the Puredyne kit B motor that the dispensing tool reads when a dispense begins: in
    /// syringe mode with a nozzle purge requested, the next dispense starts as a purge, and the request
    /// is then cleared.
    /// </summary>
    public sealed class PuredyneKitBMotorController
    {
        public bool SyringeMode { get; set; }

        public bool NozzlePurging { get; set; }
    }
}
