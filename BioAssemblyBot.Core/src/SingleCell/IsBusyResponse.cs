using Newtonsoft.Json;

namespace BioAssemblyBot.Core.SingleCell
{
	public class IsBusyResponse
	{
		private bool isBusy;

		/// <summary>
		/// true if single cell is busy
		/// </summary>
		[JsonProperty("isBusy")]
		public bool IsBusy
		{
			set
			{
				isBusy = value;
			}

			get
			{
				return isBusy;
			}
		}
	}
}
