namespace Dranetia.Phoenix.Core.ExtensionsData.CameraState
{
}
