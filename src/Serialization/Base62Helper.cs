using System;

namespace DRALAVAN.Lib.Data.DbUtility.Serialization
{
    /// <summary>
    /// The order is digits, then upper-case letters, then lower-case letters. Changing the order
    /// changes every encoded value.
    /// </summary>
    public static class Base62Helper
    {
        private const string _alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        private const int _base = 62;

        // A static lookup table for decoding characters back to their numeric values.
        // Size is 128 to cover all ASCII characters.
        private static readonly int[] _decodeMap;

        static Base62Helper()
        {
            _decodeMap = new int[128];

            // Initialize all to -1, indicating "invalid character"
            Array.Fill(_decodeMap, -1);

            // Fill with valid Base62 characters and their corresponding values
            for (int i = 0; i < _alphabet.Length; i++)
            {
                char c = _alphabet[i];
                // The alphabet is ASCII only, so every character indexes inside the 128-entry
                // table.
                _decodeMap[c] = i;
            }
        }

        /// <summary>
        /// Encodes a long integer into a Base62 string.
        /// </summary>
        public static string Encode(long input)
        {
            if (input < 0)
                throw new ArgumentOutOfRangeException(nameof(input), "Input cannot be negative");

            if (input == 0)
                return "0";

            // 使用栈上分配提升性能（避免 GC）
            Span<char> results = stackalloc char[11];
            int i = results.Length;

            while (input > 0)
            {
                // Digits are filled right to left. Example: 62 gives remainder 0 and then 1, so it
                // encodes as "10".
                results[--i] = _alphabet[(int)(input % _base)];
                input /= _base;
            }

            return new string(results[i..]);
        }

        /// <summary>
        /// Decodes a Base62 string back to a long integer.
        /// </summary>
        public static long Decode(string input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            // Whitespace-only input decodes to 0. Whitespace mixed with other characters still
            // throws.
            if (string.IsNullOrWhiteSpace(input))
                return 0;

            long result = 0;
            foreach (var c in input)
            {
                // The range test comes first so that the table index stays in bounds.
                if (c >= _decodeMap.Length || _decodeMap[c] == -1)
                {
                    throw new FormatException($"Invalid character: '{c}'");
                }

                int value = _decodeMap[c];

                // Check for multiplication and addition overflow simultaneously
                try
                {
                    // Example: "10" gives 1*62+0 = 62. More than 11 significant digits always
                    // overflows.
                    result = checked(result * _base + value);
                }
                catch (OverflowException)
                {
                    throw new FormatException($"Input string '{input}' would cause numeric overflow");
                }
            }

            return result;
        }

        /// <summary>
        /// Tries to decode a Base62 string, returning true on success.
        /// </summary>
        public static bool TryDecode(string input, out long result)
        {
            result = 0;

            // Unlike Decode, null also succeeds here with 0.
            if (string.IsNullOrWhiteSpace(input))
                return true;

            try
            {
                foreach (var c in input)
                {
                    if (c >= _decodeMap.Length || _decodeMap[c] == -1)
                    {
                        return false;
                    }

                    result = checked(result * _base + _decodeMap[c]);
                }

                return true;
            }
            catch (OverflowException)
            {
                // On overflow the partial result is reset to 0.
                result = 0;
                return false;
            }
        }
    }
}
