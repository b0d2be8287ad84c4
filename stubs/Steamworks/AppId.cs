// Stands in for Facepunch.Steamworks' AppId: the id of a Steam app or DLC.
namespace Steamworks
{
    public struct AppId
    {
        public uint Value;
    }
}
