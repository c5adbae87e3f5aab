namespace PelroTo.Vss.Common.Storage
{
    /// <summary>
    /// A host's storage initiator.
    /// </summary>
    public abstract class InitiatorBase
    {
    }
}
