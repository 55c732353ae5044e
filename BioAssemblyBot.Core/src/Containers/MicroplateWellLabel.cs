/*
 * Converts between well labels such as B12 and a zero-based row index paired with a column number.
 * TryParse upper-cases the text, splits it with the regular expression into one or two row letters
 * and a column from 1 to 99, then looks the row up in _rows. GetRowLabel does the reverse lookup
 * for rows alone.
 */
using System;
using System.Text.RegularExpressions;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MicroplateWellLabel
    {
        #region Constructors

        public MicroplateWellLabel()
        { }
        #endregion

        #region Fields

        private static readonly Regex _regex = new Regex(@"^(?<row>[A-Z]{1,2})(?<column>[1-9][0-9]?)$", RegexOptions.Compiled);

        /// <summary>
        /// Holds 52 labels in order: A to L, then AA to AL, BA to BL, CA to CL and DA to DD, so
        /// index 11 is L and index 12 is AA.
        /// </summary>
        private static readonly string[] _rows = new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L",
                                                         "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL",
                                                         "BA", "BB", "BC", "BD", "BE", "BF", "BG", "BH", "BI", "BJ", "BK", "BL",
                                                         "CA", "CB", "CC", "CD", "CE", "CF", "CG", "CH", "CI", "CJ", "CK", "CL",
                                                         "DA", "DB", "DC", "DD",
        };

        #endregion

        #region Public Methods

        public static bool TryParse(string label, out (int Row, int Column) index)
        {
            index = (-1, -1);

            if (string.IsNullOrEmpty(label))
            {
                return false;
            }

            var normalized = label.ToUpper();

            var match = _regex.Match(normalized);
            if (!match.Success)
            {
                return false;
            }

            // Letters that fit the pattern but are not in _rows, such as M or AM, fail here.
            var rowIndex = Array.IndexOf(_rows, match.Groups["row"].Value);
            if (rowIndex < 0)
            {
                return false;
            }

            if (!int.TryParse(match.Groups["column"].Value, out var columnIndex))
            {
                return false;
            }

            // Only the row is zero-based, while the column keeps its printed number. Example:
            // "b12" becomes "B12", row B gives index 1, and the result is (1, 12).
            index = (rowIndex, columnIndex);
            return true;
        }

        public static string GetRowLabel(int rowIndex)
        {
            if (rowIndex < 0)
            {
                throw new ArgumentOutOfRangeException($"Starting row index {nameof(rowIndex)} cannot be negative.", $"{nameof(rowIndex)}: {rowIndex}");
            }

            if (rowIndex >= _rows.Length)
            {
                throw new ArgumentOutOfRangeException("Starting row index cannot exceed the well-label supported range.", $"{nameof(rowIndex)}: {rowIndex}, {nameof(_rows)}.{nameof(_rows.Length)}: {_rows.Length}");
            }

            return _rows[rowIndex];
        }

        #endregion
    }
}
