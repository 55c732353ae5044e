namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the Light Source status.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		The first four values are the status of each heads/channels of the Light Source. Valid responses:
	/// 		<list type="table">
	/// 			<listheader>
	/// 				<term>Value</term> <description>Description</description>
	/// 			</listheader>
	/// 			<item>
	/// 				<term>0</term> <description>Normal</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>1</term> <description>There is a <see cref="LX500CommandException">communication error</see>
	/// 					between the PortManager and the Light Source (check the Capture/Inhibit input cables).</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>2</term> <description>The lamp is not present.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>3</term> <description>The lamp is not installed properly.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>4</term> <description>The lamp has failed.</description>
	/// 			</item>
	/// 		</list>
	/// 	</para>
	/// 	<para>
	/// 		The fifth value is the state of the unit. Valid responses:
	/// 		<list type="table">
	/// 			<listheader>
	/// 				<term>Value</term> <description>Description</description>
	/// 			</listheader>
	/// 			<item>
	/// 				<term>0</term> <description>The unit is off and ready to operate.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>2</term> <description>The unit is in a start-up sequence.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>3</term> <description>The unit is in shut-down sequence.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>4</term> <description>The unit is in standby (Lamp Quench Mode).</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>6</term> <description>There is a power supply failure.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>11</term> <description>The capture input is active.</description>
	/// 			</item>
	/// 			<item>
	/// 				<term>15</term> <description>The inhibit input is active.</description>
	/// 			</item>
	/// 		</list>
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetUnitStatus
		: LX500Command
	{
		#region Constructors

		public LX500Command_GetUnitStatus()
		{
			// The pattern takes five integer fields: the four head statuses followed by one unit
			// state.
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>\d+)\s+(?<Head2>\d+)\s+(?<Head3>\d+)\s+(?<Head4>\d+)\s+(?<Unit>\d+)\r", RegexOptions.Compiled);

			this.CommandString = this.Command + "\r\n";
		}

		#endregion

		#region Properties

		public LX500SystemStatus SystemStatus { get; private set; }

		/// <summary>
		/// The list is created once for each instance and is refilled on each successful reply.
		/// </summary>
		private readonly List<LX500HeadStatus> headStatusValue = new List<LX500HeadStatus>(4);

		public List<LX500HeadStatus> HeadStatus
		{
			get
			{
				return this.headStatusValue;
			}
		}
		protected override string Command
		{
			get
			{
				return "SSTS";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Each successful call replaces the entries in HeadStatus with the four latest head
		/// statuses, so the Any checks below see only the latest reply.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R SSTS   0   0   0   0   0\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			int headStatusValue1, headStatusValue2, headStatusValue3, headStatusValue4, headStatusValue;

			if (!ParseMatch(match, "Head1", out headStatusValue1))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out headStatusValue2))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out headStatusValue3))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out headStatusValue4))
			{
				return false;
			}

			// The fifth field is the unit state, not a head status, even though the local is named
			// headStatusValue.
			if (!ParseMatch(match, "Unit", out headStatusValue))
			{
				return false;
			}

			// The list is filled only after all five fields have parsed, so a failed reply adds no
			// entries.
			this.headStatusValue.Clear();
			this.headStatusValue.Add(new LX500HeadStatus(headStatusValue1));
			this.headStatusValue.Add(new LX500HeadStatus(headStatusValue2));
			this.headStatusValue.Add(new LX500HeadStatus(headStatusValue3));
			this.headStatusValue.Add(new LX500HeadStatus(headStatusValue4));

			this.SystemStatus = new LX500SystemStatus(headStatusValue);
			return true;
		}

		/// <summary>
		/// This reports true when any head has a critical error (memory, temperature, circuit, disconnection).
		/// </summary>
		public bool AnyHeadHasACriticalError()
		{
			return (this.HeadStatus.Any(s => s.HasCriticalError()));
		}

		/// <summary>
		/// This reports true when any head has a non-critical error (over temperature).
		/// </summary>
		public bool AnyHeadHasAnNonCriticalError()
		{
			return (this.HeadStatus.Any(s => s.HasNonCriticalError()));
		}

		#endregion
	}
}
