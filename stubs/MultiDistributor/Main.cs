// Stand-in for the MultiDistributor plug-in: its check whether two dispensers serve each other.
using System.Runtime.CompilerServices;

namespace DSPMultiDistributor
{
    public class Main
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FiltersMatch(DispenserComponent left, DispenserComponent right)
        {
            return left.filter != 0 && left.filter == right.filter;
        }
    }
}
