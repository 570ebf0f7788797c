/*
 * Mutable holder for a divider's height percentage, its center position percentage and whether its
 * position is dynamic; ImmersiveExtensions copies it to and from the libTucson.Iptz DividerValues
 * builder type.
 */
namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    public class DividerValues
    {
        public DividerValues(double percentHeightOfDivider, double percentToCenterOfDivider, bool isPositionDynamic)
        {
            PercentHeightOfDivider = percentHeightOfDivider;
            PercentToCenterOfDivider = percentToCenterOfDivider;
            IsPositionDynamic = isPositionDynamic;
        }

        public double PercentHeightOfDivider { get; set; }

        public double PercentToCenterOfDivider { get; set; }

        public bool IsPositionDynamic { get; set; }
    }
}
