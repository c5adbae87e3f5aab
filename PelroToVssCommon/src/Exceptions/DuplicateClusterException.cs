/*
 * Exception whose message reports a repeated connection attempt to the named storage cluster.
 */
using System;

namespace PelroTo.Vss.Common.Exceptions
{
    public class DuplicateClusterException : ApplicationException
    {
        public DuplicateClusterException(string clusterName)
            : base(String.Format("A duplicate connection was attempted to storage cluster [{0}].", clusterName))
        { }
    }
}
