using CALBETOR.SingleCellDispense.Core.Models;

namespace BioAssemblyBot.Core.SingleCell
{
	public sealed class ImpedanceRangeResponse
	{
		private int upperValue;

		private int lowerValue;

		private int count;

		/// <summary>
		/// The empty constructor lets deserializers create this type.
		/// </summary>
		public ImpedanceRangeResponse()
		{
		}

		/// <summary>
		/// the constructor which takes impedance range in its respective locations.
		/// </summary>
		/// <param name="lowerValue"></param>
		/// <param name="upperValue"></param>
		/// <param name="count"></param>
		public ImpedanceRangeResponse(int lowerValue, int upperValue, int count)
		{
			// No check is made that LowerValue does not exceed UpperValue.
			LowerValue = lowerValue;
			UpperValue = upperValue;
			Count = count;
		}

		/// <summary>
		/// The constructor which takes the impedance range bin as parameter.
		/// </summary>
		/// <param name="bin"></param>
		public ImpedanceRangeResponse(ImpedanceRangeBin bin)
		{
			LowerValue = bin.LowerValue;
			UpperValue = bin.UpperValue;
			Count = bin.Count;
		}

		/// <summary>
		/// Gets or sets the upper value of the impedance.
		/// </summary>
		public int UpperValue
		{
			set
			{
				upperValue = value;
			}

			get
			{
				return upperValue;
			}
		}

		/// <summary>
		/// Gets or sets the lower value of the impedance.
		/// </summary>
		public int LowerValue
		{
			set
			{
				lowerValue = value;
			}

			get
			{
				return lowerValue;
			}
		}

		/// <summary>
		/// Gets or sets the count of impedances.
		/// </summary>
		public int Count
		{
			// Any int is accepted, including negative values.
			set
			{
				count = value;
			}

			get
			{
				return count;
			}
		}
	}
}
