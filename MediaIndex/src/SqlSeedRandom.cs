/*
 * Registers srandom(seed, value), which mixes the two integers with one xorshift step and returns
 * a number from 0 to 49999. The same pair always gives the same number.
 */
using System.Data.SQLite;

namespace MediaIndex
{
    [SQLiteFunction(Name="srandom", Arguments=2)]
    class SqlSeedRandom : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // The long from SQLite is cut to its low 32 bits.
            var s = (uint)(long)args[0];
            var z = (uint)(long)args[1];
            return Xorshift(z, s, s, z ^ s) % 50000U;
        }

        // XORShiftアルゴリズム
        public uint Xorshift(uint x, uint y, uint z, uint w)
        {
            uint t = (x ^ (x << 11));
            x = y; y = z; z = w;
            w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));

            return w;
        }
    }
}
