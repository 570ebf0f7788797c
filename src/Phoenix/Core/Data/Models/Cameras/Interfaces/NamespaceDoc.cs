namespace Dranetia.Phoenix.Core.Data.Models.Cameras.Interfaces
{
}
