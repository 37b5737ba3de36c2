/*
 * Folds integers, booleans and strings into a running 64-bit FNV-1a hash.
 */
namespace Strategy.Core
{
    public sealed class StateHasher
    {
        public ulong Value = 14695981039346656037;

        public void Add(int n)
        {
            Add(unchecked((uint)n));
        }

        public void Add(uint n)
        {
            // Feeds the low byte first.
            for (int i = 0; i < 4; i++)
            {
                Value ^= unchecked((byte)(n >> (i * 8)));
                Value *= 1099511628211UL;
            }
        }

        public void Add(bool b)
        {
            Add(b ? 1 : 0);
        }

        public void Add(string text)
        {
            // -1 marks null, as no length is negative.
            if (text == null)
            {
                Add(-1);
                return;
            }

            // Length prefix keeps "ab","c" apart from "a","bc".
            Add(text.Length);
            foreach (char item in text)
                Add(item);
        }
    }
}
