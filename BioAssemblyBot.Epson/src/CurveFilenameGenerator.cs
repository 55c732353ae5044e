/*
 * Produces successive four-character ASCII names from a counter kept in _last, starting after
 * @ABC. Each call raises one character and may reset the ones after it to A, and the method throws
 * once the first character is Z.
 */
using System;
using System.Text;

namespace BioAssemblyBot.Epson
{
    public class CurveFilenameGenerator
    {
        private string _last = "@ABC";

        private readonly byte _aByte = Encoding.ASCII.GetBytes("A")[0];
        private readonly byte _zByte = Encoding.ASCII.GetBytes("Z")[0];

        public string Next()
        {
            if (_last[0] == 'Z')
                throw new InvalidOperationException("filenames are exhausted");

            var b = Encoding.ASCII.GetBytes(_last);

            for (var i = 0; i < b.Length; i++)
            {
                // Picks the leftmost position whose next character is Z, or else the last
                // position: @ABC becomes @ABD, and @ABZ becomes @ACA after the reset below.
                if (i == _last.Length - 1 || b[i + 1] == _zByte)
                {
                    b[i]++;

                    if (i >= b.Length - 1 || i <= 0)
                        break;

                    for (var j = i + 1; j < b.Length; j++)
                        b[j] = _aByte;

                    break;
                }
            }

            _last = Encoding.ASCII.GetString(b);

            return _last;
        }
    }
}
