using System.Linq;
using CALBETOR.SingleCellDispense.Core.Models;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.SingleCell
{
	/// <summary>
	/// Class to encapsulate the information from the inbound request.
	/// </summary>
	public class AspirateRequest
	{
		private double seconds;

		/// <summary>
		/// Lowercase JSON name that the inbound request must match.
		/// </summary>
		[JsonProperty("seconds")]
		public double Seconds
		{
			set
			{
				seconds = value;
			}

			get
			{
				return seconds;
			}
		}
	}
}
