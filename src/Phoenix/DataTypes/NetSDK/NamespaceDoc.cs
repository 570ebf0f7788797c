namespace Dranetia.Phoenix.DataTypes.NetSDK
{
}
