namespace PelroTo.Vss.Common.Storage
{
    /// <summary>
    /// A Fibre Channel HBA port of the host.
    /// </summary>
    public class FibreChannelInitiator : InitiatorBase
    {
        public FibreChannelInitiator(WorldWideName nodeWwn, WorldWideName portWwn)
        {
            NodeWwn = nodeWwn;
            PortWwn = portWwn;
        }

        public WorldWideName NodeWwn { get; }

        public WorldWideName PortWwn { get; }
    }
}
