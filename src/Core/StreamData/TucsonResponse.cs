/*
 * A read-only snapshot of a libTucson.Iptz Response. It copies the result, coordinates, divider
 * values and layout, and lifts Success and Message out of the result. NO_RESPONSE is the default
 * struct value, in which every reference is null and Success is false.
 */
using libTucson.Iptz;

namespace Dranetia.Phoenix.UI.Tucson.Core.StreamData
{
    public struct TucsonResponse
    {
        public static readonly TucsonResponse NO_RESPONSE = new TucsonResponse();

        public TucsonResponse(Response response)
        {
            Result = response.Result;
            Coords = response.Coords;
            DividerValues = response.DividerValues;
            CellLayout = response.CellLayout;

            Success = response.Result.Success;
            Id = response.Id;
            Message = response.Result.Message;
        }

        public ActionResult Result { get; }
        
        public Coordinates Coords { get; }

        public DividerValues DividerValues { get; }

        public libTucson.Iptz.CellLayout CellLayout { get; }

        public bool Success { get;  }

        public string Id { get; }

        public string Message { get; }
    }
}
