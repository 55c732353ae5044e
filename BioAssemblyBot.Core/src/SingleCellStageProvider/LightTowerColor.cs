/*
 * Wraps a list of ColorRange values in a public field; the constructor stores a reference to the
 * caller's list, not a copy.
 */
using System.Collections.Generic;
using CALBETOR.SingleCellDispense.Core.Models.Requests.Color;

namespace BioAssemblyBot.Core.SingleCellStageProvider
{
	public class LightTowerColor
	{
		public List<ColorRange> _colorRanges;

		public LightTowerColor(List<ColorRange> colorRanges)
		{
			_colorRanges = colorRanges;
		}
	}
}
