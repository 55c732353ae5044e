namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// This base class is shared by the get and set SLV commands. The response pattern allows
	/// one or more digits per head.
	/// </summary>
	public abstract class LX500Command_Intensity : LX500Command
	{
		protected LX500Command_Intensity()
		{
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>[\d]+)\s+(?<Head2>[\d]+)\s+(?<Head3>[\d]+)\s+(?<Head4>[\d]+)\r", RegexOptions.Compiled);
		}

		protected override string Command
		{
			get { return "SLV"; }
		}
	}
}
