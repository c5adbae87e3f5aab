/*
 * Connection status: Unknown (default) while connecting, then Valid or Invalid.
 */
namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public enum StorageClusterState
    {
        Unknown, Valid, Invalid
    }
}
