namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	/// <summary>
	/// 	Returns whether the strobe will be delivered the next time an exposure signal is sent to the unit.
	/// </summary>
	public class LX500Command_GetRunExposure
		: LX500Command_RunExposure
	{
		#region Constructors

		public LX500Command_GetRunExposure()
		{
			this.CommandString = this.Command + "\r\n";
		}

		#endregion

		#region Methods

		/// <summary>
		/// Any value greater than zero becomes true. The fields are assigned only after all four
		/// heads parse, so a failed reply leaves the previous values untouched.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EXON 0 0 0 0\r
			bool? head1, head2, head3, head4;

			if (!this.MatchResponse(eventArgs.Response, out head1, out head2, out head3, out head4))
			{
				return false;
			}

			this.Head1RunExposure = head1;
			this.Head2RunExposure = head2;
			this.Head3RunExposure = head3;
			this.Head4RunExposure = head4;
			return true;
		}

		#endregion
	}
}
