namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
	/// <summary>
	/// The high nibble is the line mask and the low nibble is the level. For example, Input2High
	/// 0x22 is mask 0x20 with level 0x02. Outputs use the same pattern shifted up 8 bits.
	/// </summary>
	public enum IdeaIoCondition
	{
		Input1Low =  0x10,
		Input1High = 0x11,
		Input2Low =  0x20,
		Input2High = 0x22,
		Input3Low =  0x40,
		Input3High = 0x44,
		Input4Low =  0x80,
		Input4High = 0x88,
		Output1Low =  0x1000,
		Output1High = 0x1100,
		Output2Low =  0x2000,
		Output2High = 0x2200,
		Output3Low =  0x4000,
		Output3High = 0x4400,
		Output4Low =  0x8000,
		Output4High = 0x8800,
		// The limit inputs of the mechanical dispenser's wiring; the inputs are not documented (input 2 stops the dispense, input 1 taken for the 5 V limit).
		Limit2 = Input2High,
		Limit5V = Input1High,
	}
}
