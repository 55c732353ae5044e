namespace BioAssemblyBot.Printing
{
    /// <summary>
    /// Two values kept together, read back with First() and Second().
    /// </summary>
    public class Pair<TFirst, TSecond>
    {
        private readonly TFirst _first;
        private readonly TSecond _second;

        public Pair(TFirst first, TSecond second)
        {
            _first = first;
            _second = second;
        }

        public TFirst First() => _first;

        public TSecond Second() => _second;
    }
}
