/*
 * Treats a tag as empty when trimming leaves nothing, and removes such tags from a list in place,
 * returning that same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENVANIX.DataStorage
{
    public static class TagUtilities
    {
        public static bool IsOnlySpaces(string teststring)
        {
            return teststring.Trim().Length == 0;
        }


        public static List<string> RemoveEmptyTags(List<string> TagListIn)
        {
            for (int x = 0; x < TagListIn.Count(); x++)
            {
                if (IsOnlySpaces(TagListIn[x]))
                {
                    TagListIn.RemoveAt(x);
                    // Steps back so the element that shifted into slot x is also checked; for
                    // example, ["a"," ","","b"] becomes ["a","b"].
                    x--;
                }
            }
            return TagListIn;
        }
    }
}
