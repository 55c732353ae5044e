namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System;
	using System.IO.Ports;

	/// <summary>
	/// 	Saves the current settings to flash memory in the Light Source.
	/// </summary>
	/// <exception cref="LX500Command_IllegalModeException">
	/// 	Occurs if the Light Source is not in <c>Hardware Mode</c> (see <see cref="LX500Command_SetOperatingMode"/>).
	/// </exception>
	/// <exception cref="LX500Command_ToManySlcCommandsException">
	/// 	Occurs when the allowed setting changes (<c>300,000</c>) have been exceeded.
	/// </exception>
	/// <remarks>
	/// 	<para>
	/// 		The allowed number of settings changes saved to flash memory in the Light Source is limited to
	/// 		<c>300,000</c>.  This command should be sent as per application requirements and not indefinitely to
	/// 		prevent the command limit from being exceeded.  The present version of the light controller issues this
	/// 		command after each processed pipette tip.  It is up to the user to make sure that that the pipette tip count
	/// 		will not exceed the Omini-Cure light controller life limit.
	/// 	</para>
	/// 	<para>
	/// 		Issuing this command under some error states can brick the unit.  Care must me taken when issuing this
	/// 		command near calibration and during power-on states when bricking by this command is possible.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_SaveSettings : LX500Command
	{
		#region Constructors

		public LX500Command_SaveSettings()
		{
			// Unlike the other commands, this one is sent with no CR LF terminator.
			this.CommandString = (this.Command ?? String.Empty);
		}

		#endregion

		#region Properties

		protected override string Command
		{
			get
			{
				return "CSV";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Only an exact ordinal match on "R\r" counts as success. Extra text or a different line
		/// ending gives false.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			return string.Equals(eventArgs.Response, "R\r", StringComparison.Ordinal);
		}

		#endregion
	}
}
