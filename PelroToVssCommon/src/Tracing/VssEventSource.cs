/*
 * Defines the provider's structured trace events. Each public method ties one fixed event id,
 * level and message template to a WriteEvent call, and other code logs through the shared static
 * Log instance. An event is written only when a listener has enabled this source at or above the
 * event's level, so the Verbose entry, exit and free-text events cost little when tracing is off.
 * The id in each Event attribute must match the first argument to WriteEvent, and the arguments
 * must follow the method's parameter order, because EventSource builds its metadata from the
 * attributes and method signatures.
 */
using System.Diagnostics.Tracing;

namespace PelroTo.Vss.Common.Tracing
{
    /// <summary>
    /// Event source named "PelroToVSS" with a fixed Guid, so listeners and collectors keep finding
    /// it across builds; changing either splits the trace stream.
    /// </summary>
    [EventSource(Name = "PelroToVSS", Guid = "{2C413337-454E-4F90-B816-DCDB05D42AAE}")]
    public sealed class VssEventSource : EventSource
    {
        // Instance of eventsource to log events with
        public static readonly VssEventSource Log = new VssEventSource();

        /// <summary>
        /// This event pairs with MethodExit. Callers pass the bare method name because the template
        /// adds the parentheses: passing "Prepare" shows as "ENTER method: Prepare()".
        /// </summary>
        [Event(1, Level = EventLevel.Verbose, Message = "ENTER method: {0}()")]
        public void MethodEnter(string methodName)
        {
            // This id must stay equal to the attribute's id, since the id is how the written event
            // is matched to its level and message.
            WriteEvent(1, methodName);
        }

        [Event(2, Level = EventLevel.Verbose, Message = "EXIT method: {0}()")]
        public void MethodExit(string methodName)
        {
            WriteEvent(2, methodName);
        }

        /// <summary>
        /// Parameterless events pass only their id to WriteEvent.
        /// </summary>
        [Event(3, Level = EventLevel.Informational, Message = "Service started")]
        public void ServiceStart()
        {
            WriteEvent(3);
        }

        [Event(4, Level = EventLevel.Informational, Message = "Service stopped")]
        public void ServiceStopped()
        {
            WriteEvent(4);
        }

        /// <summary>
        /// This is logged at Warning rather than Error, and it records only the name of the
        /// unsupported operation.
        /// </summary>
        [Event(5, Level = EventLevel.Warning, Message = "Unsupported VSS Operation: {0}")]
        public void UnsupportedVssOperation(string operationName)
        {
            WriteEvent(5, operationName);
        }

        /// <summary>
        /// The template shows only the message. exceptionDetail travels in the event payload, so a
        /// viewer that reads only the formatted text will not show it.
        /// </summary>
        [Event(6, Level = EventLevel.Error, Message = "Unexpected exception: {0}")]
        public void UnexpectedException(string message, string exceptionDetail)
        {
            WriteEvent(6, message, exceptionDetail);
        }

        /// <summary>
        /// This is a catch-all for free text at Verbose level, so it appears only when a listener
        /// enables Verbose.
        /// </summary>
        [Event(7, Level = EventLevel.Verbose, Message = "{0}")]
        public void VerboseMessage(string message)
        {
            WriteEvent(7, message);
        }

        /// <summary>
        /// This event is a Warning that names the duplicate cluster; it does not signal that the
        /// upgrade failed.
        /// </summary>
        [Event(8, Level = EventLevel.Warning, Message = "Duplicate cluster encountered during upgrade: {0}")]
        public void UpgradeDuplicateCluster(string clusterName)
        {
            WriteEvent(8, clusterName);
        }

        [Event(9, Level = EventLevel.Informational, Message = "Configuration upgrade successful")]
        public void ConfigurationUpgradeSuccessful()
        {
            WriteEvent(9);
        }

        [Event(10, Level = EventLevel.Informational, Message = "Deleted clone volume [{0}] on cluster [{1}]")]
        public void DeletedCloneVolume(string cloneName, string clusterName)
        {
            WriteEvent(10, cloneName, clusterName);
        }

        [Event(11, Level = EventLevel.Informational, Message = "Deleted snapshot [{0}] on cluster [{1}]")]
        public void DeletedSnapshot(string snapshotName, string clusterName)
        {
            WriteEvent(11, snapshotName, clusterName);
        }

        /// <summary>
        /// This event logs the numeric clone id. CloneFinished repeats that id alongside the name,
        /// so the two events can be paired by id.
        /// </summary>
        [Event(12, Level = EventLevel.Informational, Message = "Started creation of clone [{0}] on cluster [{1}]")]
        public void StartClone(long cloneId, string clusterName)
        {
            // The (long, string) pair matches a typed WriteEvent overload, so no argument array is
            // allocated.
            WriteEvent(12, cloneId, clusterName);
        }

        [Event(13, Level = EventLevel.Informational, Message = "Creation of clone [{0}] named [{1}] on cluster [{2}] finished")]
        public void CloneFinished(long cloneId, string cloneName, string clusterName)
        {
            // No typed overload takes (long, string, string), so this call uses the params
            // object[] overload, which allocates an array and boxes the id.
            WriteEvent(13, cloneId, cloneName, clusterName);
        }

        [Event(14, Level = EventLevel.Warning, Message = "Cannot create shadow copy for volume[{0}] on cluster [{1}] because it has reached the maximum number of snapshots.")]
        public void MaximumSnapshotsReached(string volumeName, string clusterName)
        {
            WriteEvent(14, volumeName, clusterName);
        }

        [Event(15, Level = EventLevel.Informational, Message = "Successfully prepared volume [{0}] on cluster [{1}] as part of snapshot set [{2}]")]
        public void PreparedVolume(string volumeName, string clusterName, System.Guid snapshotSetId)
        {
            // The Guid argument likewise sends this call through the params object[] overload.
            WriteEvent(15, volumeName, clusterName, snapshotSetId);
        }

        /// <summary>
        /// A failed cluster connection is a Warning here. A missing cluster configuration (event
        /// 21) is an Error.
        /// </summary>
        [Event(16, Level = EventLevel.Warning, Message = "Unable to connect to cluster with id: [{0}]: {1}")]
        public void UnableToConnectCluster(string clusterId, string errorMessage)
        {
            WriteEvent(16, clusterId, errorMessage);
        }

        [Event(17, Level = EventLevel.Error, Message = "Unable to obtain iSCSI IQN for the current machine")]
        public void UnableObtainIqn()
        {
            WriteEvent(17);
        }

        [Event(18, Level = EventLevel.Informational, Message = "Importing clone [{0}] on cluster [{1}]")]
        public void ImportingClone(string cloneName, string clusterName)
        {
            WriteEvent(18, cloneName, clusterName);
        }

        [Event(19, Level = EventLevel.Informational, Message = "Importing snapshot [{0}] on cluster [{1}]")]
        public void ImportingSnapshot(string snapshotName, string clusterName)
        {
            WriteEvent(19, snapshotName, clusterName);
        }

        /// <summary>
        /// Missing volumes during import are a Warning, while the same case during resync (event
        /// 28) is an Error.
        /// </summary>
        [Event(20, Level = EventLevel.Warning, Message = "Unable to locate one or more volumes for import")]
        public void UnableToLocateVolumesImport()
        {
            WriteEvent(20);
        }

        [Event(21, Level = EventLevel.Error, Message = "Configuration for cluster id [{0}] is missing.")]
        public void ClusterConfigurationMissing(string clusterId)
        {
            WriteEvent(21, clusterId);
        }

        [Event(22, Level = EventLevel.Error, Message = "Unable to find source snapshot for imported clone [{0}] on cluster [{1}]")]
        public void SourceSnapshotNotFound(string cloneName, string clusterName)
        {
            WriteEvent(22, cloneName, clusterName);
        }

        /// <summary>
        /// Parameter order (name, id, cluster) matches {0}, {1} and {2}. Reordering the parameters
        /// also requires changing the template and the WriteEvent argument order.
        /// </summary>
        [Event(23, Level = EventLevel.Informational, Message = "Created snapshot [{0}] of volume [{1}] on cluster [{2}]")]
        public void CreateSnapshot(string snapshotName, long volumeId, string clusterName)
        {
            // The mix of string and long arguments has no typed overload, so they are boxed into
            // an object array.
            WriteEvent(23, snapshotName, volumeId, clusterName);
        }

        [Event(24, Level = EventLevel.Informational, Message = "PelroTo VSS Provider loaded")]
        public void ProviderLoaded()
        {
            WriteEvent(24);
        }

        [Event(25, Level = EventLevel.Informational, Message = "PelroTo VSS Provider unloaded")]
        public void ProviderUnloaded()
        {
            WriteEvent(25);
        }

        [Event(26, Level = EventLevel.Error, Message = "Service Handler not installed")]
        public void ServiceHandlerNotInstalled()
        {
            WriteEvent(26);
        }

        [Event(27, Level = EventLevel.Error, Message = "Bad service request")]
        public void BadServiceRequest()
        {
            WriteEvent(27);
        }

        [Event(28, Level = EventLevel.Error, Message = "Unable to locate one or more volumes for resync")]
        public void UnableToLocateVolumesResync()
        {
            WriteEvent(28);
        }

        /// <summary>
        /// The clone name fills the template's volume slot, because a clone used as a resync source
        /// is reported as the volume it came from.
        /// </summary>
        [Event(29, Level = EventLevel.Error, Message = "Unable to resync from volume [{0}] because resync from clones is not currently supported.")]
        public void UnableToResyncFromClone(string cloneName)
        {
            WriteEvent(29, cloneName);
        }

        /// <summary>
        /// This event is for a snapshot that exists but belongs to a different volume than the
        /// resync target.
        /// </summary>
        [Event(30, Level = EventLevel.Error, Message = "Unable to resync volume [{0}] from snapshot [{1}] because the snapshot was not created from that volume.")]
        public void UnableToResyncFromSnapshot(string volumeName, string snapshotName)
        {
            WriteEvent(30, volumeName, snapshotName);
        }

        [Event(31, Level = EventLevel.Informational, Message = "Successfully resynced volume [{0}] from snapshot [{1}].")]
        public void ResyncedFromSnapshot(string volumeName, string snapshotName)
        {
            WriteEvent(31, volumeName, snapshotName);
        }

        [Event(32, Level = EventLevel.Informational, Message = "Using iSCSI path from initiator portal [{0}] to target portal [{1}].")]
        public void UsingIscsiPath(string initiatorPortal, string targetPortal)
        {
            WriteEvent(32, initiatorPortal, targetPortal);
        }

        /// <summary>
        /// The method has five parameters, but the template stops at {3}, so exceptionDetails
        /// appears only as a payload field. The uint port index is boxed through the params
        /// overload.
        /// </summary>
        [Event(33, Level = EventLevel.Warning, Message = "Failed to connect iSCSI target [{0}] using initiator name[{1}], initiator port index [{2}] and target portal [{3}].")]
        public void IscsiLogonFailed(string target, string initiatorName, uint initiatorPortIndex, string targetPortal, string exceptionDetails)
        {
            WriteEvent(33, target, initiatorName, initiatorPortIndex, targetPortal, exceptionDetails);
        }

        /// <summary>
        /// This Error fires when no session could be made for a target, after the individual
        /// IscsiLogonFailed warnings for each attempt.
        /// </summary>
        [Event(34, Level = EventLevel.Error, Message = "Unable to connect any iSCSI sessions for target [{0}].")]
        public void NoIscsiSessionsForTarget(string target)
        {
            WriteEvent(34, target);
        }

        [Event(35, Level = EventLevel.Informational, Message = "Cluster configuration updated for cluster[{0}].")]
        public void ClusterConfigurationUpdated(string clusterName)
        {
            WriteEvent(35, clusterName);
        }

        /// <summary>
        /// {0} sits mid-sentence and is followed by a single space and "A new…", so the exception
        /// message reads best when it ends with its own punctuation.
        /// </summary>
        [Event(36, Level = EventLevel.Warning, Message = "The clusterinfo.xml file is invalid: {0} A new clusterinfo.xml file will be created and the old one renamed with an .invalid extension.")]
        public void InvalidConfigurationFile(string exceptionMessage)
        {
            WriteEvent(36, exceptionMessage);
        }
    }
}
