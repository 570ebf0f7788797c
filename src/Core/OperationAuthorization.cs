namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Whether an operation may go ahead, and why not if it may not.
    /// </summary>
    public class OperationAuthorization
    {
        public static OperationAuthorization DefaultAuthorized { get; } = new OperationAuthorization(true, string.Empty);

        public OperationAuthorization(bool isAuthorized, string reasonMessage)
        {
            IsAuthorized = isAuthorized;
            ReasonMessage = reasonMessage;
        }

        public bool IsAuthorized { get; }

        public string ReasonMessage { get; }
    }
}
