/*
 * Compares dotted numeric version strings so a caller can check whether one version is at least
 * another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// Returns true when vOriginal is equal to or newer than vExpected. For example, "2.1"
        /// against "2.0.9" compares 1 with 0 and gives true, and "2.0" against "2.0.0" pads to
        /// equal parts and also gives true.
        /// </summary>
        public static bool IsOK(string vOriginal, string vExpected)
        {
            return CompareVersions(vOriginal, vExpected) >= 0;
        }

        /// <summary>
        /// Returns 1, -1 or 0 by comparing dot-separated integer parts left to right, over the
        /// longer of the two; the shorter is padded with "0". So "1.2" against "1.2.5" gives -1.
        /// </summary>
        public static int CompareVersions(string va, string vb)
        {
            int result = 0;
            try
            {
                // RemoveEmptyEntries drops empty segments, so "1..2" is read as "1.2". A null
                // input throws here, and the empty catch leaves the result at 0.
                List<string> partsA = va.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> partsB = vb.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                while (partsB.Count < partsA.Count)
                {
                    partsB.Add("0");
                }
                while (partsA.Count < partsB.Count)
                {
                    partsA.Add("0");
                }
                for (int i = 0; i < partsA.Count; i++)
                {
                    // A part that is not an integer stops the loop with result still 0, because
                    // only equal parts came before it. So "1.x" and "1.5" compare as equal.
                    if (!int.TryParse(partsA[i], out int partA) || !int.TryParse(partsB[i], out int partB))
                    {
                        break;
                    }
                    if (partA > partB)
                    {
                        result = 1;
                        break;
                    }
                    if (partA < partB)
                    {
                        result = -1;
                        break;
                    }
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
