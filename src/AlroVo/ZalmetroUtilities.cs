/*
 * Reads a two-byte little-endian word from a byte list, low byte first.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace AlroVo
{
    internal class ZalmetroUtilities
    {
        public int GetWord(IList<byte> data, int index)
        {
            return data[index] + (data[index + 1] << 8);
        }
    }
}
