using System;
using System.Windows;
using Dranetia.Phoenix.UI.Tucson.Transport;

namespace Dranetia.Phoenix.UI.Tucson.Extensions
{
    /// <summary>
    /// Common extensions for converting the region class to other classes
    /// </summary>
    public static class RegionExtensions
    {
        /// <summary>
        /// Check that the selected region is larger than another region area.
        /// </summary>
        /// <param name="region">The region to query.</param>
        /// <param name="otherRegion">The region to compare against.</param>
        /// <returns>True if region is larger than otherRegion. False if not.</returns>
        public static bool IsLargerThan(this Region region, Region otherRegion)
        {
            // A missing region never counts as larger, so both null and mixed null inputs give
            // false.
            if (region == null || otherRegion == null)
            {
                return false;
            }

            // Compares areas only, so a 10x1 region is not larger than a 3x4 one (10 against 12).
            var regionArea = region.Width * region.Height;
            var otherRegionArea = otherRegion.Width * otherRegion.Height;

            return regionArea > otherRegionArea;
        }

        /// <summary>
        /// Convert to an Int32 rect representation of the region.
        /// </summary>
        /// <param name="region">The region to convert.</param>
        /// <returns>A Int32 rect.</returns>
        public static Int32Rect ConvertToInt32Rect(this Region region)
        {
            // The casts truncate toward zero, so 10.9 becomes 10 and -0.5 becomes 0.
            return new Int32Rect((int)region.X, (int)region.Y, (int)region.Width, (int)region.Height);
        }
    }
}
