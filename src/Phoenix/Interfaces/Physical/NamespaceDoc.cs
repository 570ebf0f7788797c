namespace Dranetia.Phoenix.Interfaces.Physical
{
}
