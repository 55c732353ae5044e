// Stand-in for IxneMex.License.WaitDialogSingleton of the IxneMex licensing library (not served by any registry).
// Only the constructor part 017 calls; it shows nothing.
using System.Drawing;

namespace IxneMex.License
{
    public class WaitDialogSingleton
    {
        public WaitDialogSingleton(Icon icon)
        {
        }
    }
}
