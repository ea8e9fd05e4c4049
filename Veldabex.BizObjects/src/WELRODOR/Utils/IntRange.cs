using System;
using System.Collections.Generic;

namespace WELRODOR.Utils
{
    /// <summary>
    /// A range of whole numbers from Left to Right, both included.
    /// </summary>
    [Serializable]
    public class IntRange
    {
        public int Left { get; set; }

        public int Right { get; set; }

        public IntRange(int left, int right)
        {
            Left = left;
            Right = right;
        }

        /// <summary>
        /// Reads ranges written as "100-199;500-599" (a single number is a range of one);
        /// parts that are no numbers are left out. Null or empty text gives no ranges.
        /// </summary>
        public static List<IntRange> ParseList(string text)
        {
            var result = new List<IntRange>();
            if (string.IsNullOrEmpty(text))
                return result;
            foreach (string part in text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] bounds = part.Split('-');
                int left, right;
                if (bounds.Length == 1 && int.TryParse(bounds[0].Trim(), out left))
                    result.Add(new IntRange(left, left));
                else if (bounds.Length == 2 && int.TryParse(bounds[0].Trim(), out left) && int.TryParse(bounds[1].Trim(), out right))
                    result.Add(new IntRange(left, right));
            }
            return result;
        }
    }
}
