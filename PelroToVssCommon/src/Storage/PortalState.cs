/*
 * Names a portal's state; Online is the only value defined.
 */
namespace PelroTo.Vss.Common.Storage
{
    public enum PortalState
    {
        Online
    }
}
