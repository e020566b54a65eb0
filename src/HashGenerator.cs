/*
 * Maps a string to an index from 0 up to the array size by folding each character into a wrapping
 * 64-bit value, keeping its low 32 bits and taking the remainder. Any exception, such as from a
 * null string, a size of zero or the unset size of -1, makes it return 0.
 */
using System;

namespace ZENVANIX.DataStorage_PCL
{
    public class HashGenerator
    {
        int _arraysize = -1;

        public HashGenerator(int ArraySize)
        {
            _arraysize = ArraySize;
        }

        public int CalculateHash(string InputString)
        {
            try
            {
                if (_arraysize == -1)
                {
                    throw new Exception("Array size not set for Hash Generator");
                }


                ulong sum = 3074457345618258791ul;

                int length = InputString.Length;
                for (int ipos = 0; ipos < length; ipos++)
                {
                    sum += InputString[ipos];
                    sum *= 3074457345618258799ul;
                }


                int preModArrayIndex = (int)sum;
                // Math.Abs(int.MinValue) throws, so that one value ends in the catch as index 0;
                // otherwise, for example, 23 with an array size of 10 gives 3.
                preModArrayIndex = Math.Abs(preModArrayIndex); //guarantee a positive index
                int arrayIndex = preModArrayIndex % _arraysize;

                return arrayIndex;
            }
            catch
            {
                return 0;
            }
        }
    }
}
