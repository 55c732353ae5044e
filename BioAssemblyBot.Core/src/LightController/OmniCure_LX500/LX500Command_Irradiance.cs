/*
 * Shared base for EIRAD irradiance queries: it builds the command text and a four-head reply
 * pattern of digits and dots, with whitespace after the command optional.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	public abstract class LX500Command_Irradiance : LX500Command
	{
		protected LX500Command_Irradiance()
		{
			this.CommandString = this.Command + "\r\n";
			this.ResponseRegex = new Regex(this.Command + @"\s*(?<Head1>[\d\.]+)\s+(?<Head2>[\d\.]+)\s+(?<Head3>[\d\.]+)\s+(?<Head4>[\d\.]+)\r", RegexOptions.Compiled);
		}

		protected override string Command
		{
			get { return "EIRAD"; }
		}
	}
}
