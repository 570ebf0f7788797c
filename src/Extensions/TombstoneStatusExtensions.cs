/*
 * Extension giving true only when a library Status equals SUCCESS; every other value gives false.
 */
using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Extensions
{
    public static class TombstoneStatusExtensions
    {
        public static bool IsSuccess(this Status status)
        {
            if (status == Status.SUCCESS)
            {
                return true;
            }

            return false;
        }
    }
}
