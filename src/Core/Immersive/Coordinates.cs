/*
 * An immutable position with X, Y and Z values plus a SubCell, compared by value so that two
 * instances holding the same four values are equal and hash alike.
 */
namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    public class Coordinates
    {
        public Coordinates(double x, double y, double z, SubCell subCell)
        {
            X = x;
            Y = y;
            Z = z;
            SubCell = subCell;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public SubCell SubCell { get; }

        /// <summary>
        /// Value to pass for Z to ignore any zoom changes.
        /// </summary>
        public static double IgnoreZoom => -99;

        /// <summary>
        /// Equality uses exact double comparison, so values that differ only by rounding are
        /// unequal; ImmersiveExtensions.EqualsWithinTolerance is the looser test.
        /// </summary>
        public override bool Equals(object obj)
        {
            var coords = obj as Coordinates;
            return coords != null
                   && X == coords.X
                   && Y == coords.Y
                   && Z == coords.Z
                   && SubCell == coords.SubCell;
        }

        public override int GetHashCode()
        {
            // Folds the four member hashes together by repeated multiply-and-add, so equal
            // instances always produce the same hash.
            var hashCode = 2063884445;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            hashCode = hashCode * -1521134295 + Z.GetHashCode();
            hashCode = hashCode * -1521134295 + SubCell.GetHashCode();
            return hashCode;
        }
    }
}
