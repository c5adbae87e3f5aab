/*
 * Sends each provider event to two places: a structured event on VssEventSource.Log, and a
 * readable message through EventWriter at Information, Warning or Error level. The verbose, enter
 * and exit methods write only to the event source. Every other method writes to the event source
 * first and then builds the readable text, so an exception while formatting still leaves the
 * structured event recorded. The class keeps no state of its own, so its methods can be called in
 * any order. It also provides a MethodTracer factory and a general ForEach extension.
 */
namespace PelroTo.Vss.Common.Tracing
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using PelroTo.Vss.Common.Events;

    public static class TraceWriter
    {
        #region Verbose Logging

        /// <summary>
        /// Verbose text goes only to the event source and never reaches EventWriter, so it stays
        /// out of the readable log.
        /// </summary>
        public static void TraceVerbose(string message)
        {
            VssEventSource.Log.VerboseMessage(message);
        }

        /// <summary>
        /// Enter and exit are separate events with no link between them; a reader matches a pair
        /// only by the method name passed to each.
        /// </summary>
        public static void TraceEnter(string methodName)
        {
            VssEventSource.Log.MethodEnter(methodName);
        }

        public static void TraceExit(string methodName)
        {
            VssEventSource.Log.MethodExit(methodName);
        }
        #endregion Verbose Logging

        #region VSS Service

        public static void TraceServiceStart()
        {
            VssEventSource.Log.ServiceStart();
            EventWriter.WriteInformation("Service started.");
        }

        public static void TraceServiceStop()
        {
            VssEventSource.Log.ServiceStopped();
            EventWriter.WriteInformation("Service stopped.");
        }

        public static void TraceUnsupportedVssOperation(string operationName)
        {
            VssEventSource.Log.UnsupportedVssOperation(operationName);
            // Unlike most methods here, this one passes the format string and its argument to
            // WriteWarning and does not pre-format with String.Format.
            EventWriter.WriteWarning("An unsupported VSS operation was called: {0}", operationName);
        }

        public static void TraceUnexpectedException(string message, Exception ex)
        {
            // ex.ToString() carries the exception type, message and stack trace; a null ex throws
            // NullReferenceException here, before either sink is written.
            VssEventSource.Log.UnexpectedException(message, ex.ToString());
            // For message "Load failed" and an exception whose Message is "Timeout", the text
            // begins "Load failed: Timeout", followed by a newline, "Details:" and the full
            // exception text.
            EventWriter.WriteError("{0}: {1}\nDetails:\n{2}", message, ex.Message, ex.ToString());
        }
        #endregion VSS Service

        #region Configuration Upgrade
        public static void TraceUpgradeDuplicateCluster(string clusterName)
        {
            VssEventSource.Log.UpgradeDuplicateCluster(clusterName);
            // The message is built from two literals; the second starts with a space, so the text
            // reads "... because it is a duplicate of another cluster."
            EventWriter.WriteWarning(String.Format("Cluster [{0}] was not placed in the upgraded configuration because", clusterName) +
                " it is a duplicate of another cluster.");
        }

        public static void TraceConfigurationUpgradeSuccessful()
        {
            VssEventSource.Log.ConfigurationUpgradeSuccessful();
            EventWriter.WriteInformation("Successfully upgraded PelroTo VSS Hardware Provider configuration.");
        }
        #endregion Configuration Upgrade        

        #region VSS Hardware Provider

        public static void TraceDeletedClone(string cloneName, string clusterName)
        {
            VssEventSource.Log.DeletedCloneVolume(cloneName, clusterName);
            EventWriter.WriteInformation(String.Format("Deleted clone volume [{0}] on cluster [{1}]", cloneName, clusterName));
        }

        public static void TraceDeletedSnapshot(string snapshotName, string clusterName)
        {
            VssEventSource.Log.DeletedSnapshot(snapshotName, clusterName);
            EventWriter.WriteInformation(String.Format("Deleted snapshot [{0}] on cluster [{1}]", snapshotName, clusterName));
        }

        public static void TraceStartClone(long cloneId, string clusterName)
        {
            VssEventSource.Log.StartClone(cloneId, clusterName);
            // The start event carries only the numeric clone id; TraceCloneFinished adds the clone
            // name, so the two events are matched through cloneId.
            EventWriter.WriteInformation(String.Format("Started creation of clone [{0}] on cluster [{1}]", cloneId, clusterName));
        }

        public static void TraceCloneFinished(long cloneId, string cloneName, string clusterName)
        {
            VssEventSource.Log.CloneFinished(cloneId, cloneName, clusterName);
            EventWriter.WriteInformation(String.Format("Creation of clone [{0}] named [{1}] on cluster [{2}] finished", cloneId, cloneName, clusterName));
        }

        public static void TraceMaximumSnapshotsReached(string volumeName, string clusterName)
        {
            VssEventSource.Log.MaximumSnapshotsReached(volumeName, clusterName);
            // Reaching the snapshot limit is logged as a warning, not an error.
            EventWriter.WriteWarning(String.Format("Cannot create shadow copy for volume [{0}] on cluster [{1}] because it has reached the maximum number of snapshots.", volumeName, clusterName));
        }

        public static void TracePreparedVolume(string volumeName, string clusterName, Guid snapshotSetId)
        {
            VssEventSource.Log.PreparedVolume(volumeName, clusterName, snapshotSetId);
            // The Guid is formatted in its default hyphenated form, so the snapshot set id can be
            // searched for as plain text in the log.
            EventWriter.WriteInformation(String.Format("Successfully prepared volume [{0}] on cluster [{1}] as part of snapshot set [{2}]", volumeName, clusterName, snapshotSetId));
        }

        public static void TraceUnableToConnect(string clusterId, string errorMessage)
        {
            VssEventSource.Log.UnableToConnectCluster(clusterId, errorMessage);
            // The cluster is identified by its id, not its name, because no name is passed in;
            // errorMessage is appended after the colon unchanged.
            EventWriter.WriteWarning(String.Format("Unable to connect to cluster with id: [{0}]: {1}", clusterId, errorMessage));
        }

        public static void TraceUnableObtainIqn()
        {
            VssEventSource.Log.UnableObtainIqn();
            // Reported at Error level; the text points the operator to the iSCSI Initiator
            // Service.
            EventWriter.WriteError("Unable to obtain iSCSI IQN for the current machine. Ensure that the Microsoft iSCSI Initiator Service is running.");
        }

        public static void TraceImportClone(string cloneName, string clusterName)
        {
            VssEventSource.Log.ImportingClone(cloneName, clusterName);
            EventWriter.WriteInformation(String.Format("Importing clone [{0}] on cluster [{1}].", cloneName, clusterName));
        }

        public static void TraceImportSnapshot(string snapshotName, string clusterName)
        {
            VssEventSource.Log.ImportingSnapshot(snapshotName, clusterName);
            EventWriter.WriteInformation(String.Format("Importing snapshot [{0}] on cluster [{1}].", snapshotName, clusterName));
        }

        public static void TraceUnableToLocateVolumesImport()
        {
            VssEventSource.Log.UnableToLocateVolumesImport();
            EventWriter.WriteWarning("Unable to locate one or more volumes for import.");
        }

        public static void TraceClusterConfigurationMissing(string clusterId)
        {
            VssEventSource.Log.ClusterConfigurationMissing(clusterId);
            EventWriter.WriteError(String.Format("Configuration for cluster id [{0}] is missing.", clusterId));
        }

        public static void TraceSourceSnapshotNotFound(string cloneName, string clusterName)
        {
            VssEventSource.Log.SourceSnapshotNotFound(cloneName, clusterName);
            EventWriter.WriteError(String.Format("Unable to find source snapshot for imported clone [{0}] on cluster [{1}]", cloneName, clusterName));
        }

        public static void TraceCreateSnapshot(string snapshotName, long volumeId, string clusterName)
        {
            VssEventSource.Log.CreateSnapshot(snapshotName, volumeId, clusterName);
            // The snapshot is named, but its source volume appears only as its numeric id.
            EventWriter.WriteInformation(String.Format("Created snapshot [{0}] of volume [{1}] on cluster [{2}]", snapshotName, volumeId, clusterName));
        }

        public static void TraceProviderLoaded()
        {
            VssEventSource.Log.ProviderLoaded();
            EventWriter.WriteInformation("PelroTo VSS Provider loaded");
        }

        public static void TraceProviderUnloaded()
        {
            VssEventSource.Log.ProviderUnloaded();
            EventWriter.WriteInformation("PelroTo VSS Provider unloaded");
        }

        public static void TraceServiceHandlerNotInstalled()
        {
            VssEventSource.Log.ServiceHandlerNotInstalled();
            EventWriter.WriteError("Service handler not installed");
        }

        public static void TraceBadServiceRequest()
        {
            VssEventSource.Log.BadServiceRequest();
            EventWriter.WriteError("Bad service request");
        }

        public static void TraceUnableToLocateVolumesResync()
        {
            VssEventSource.Log.UnableToLocateVolumesResync();
            EventWriter.WriteWarning("Unable to locate one or more volumes for resync.");
        }

        public static void TraceUnableToResyncFromClone(string cloneName)
        {
            VssEventSource.Log.UnableToResyncFromClone(cloneName);
            // Resync from a clone is refused outright and logged as an error; cloneName is the
            // only detail recorded.
            EventWriter.WriteError(String.Format("Unable to resync from volume [{0}] because resync from clones is not currently supported.", cloneName));
        }

        public static void TraceUnableToResyncFromSnapshot(string volumeName, string snapshotName)
        {
            VssEventSource.Log.UnableToResyncFromSnapshot(volumeName, snapshotName);
            EventWriter.WriteError(String.Format("Unable to resync volume [{0}] from snapshot [{1}] because the snapshot was not created from that volume.", volumeName, snapshotName));
        }

        public static void TraceResyncedFromSnapshot(string volumeName, string snapshotName)
        {
            VssEventSource.Log.ResyncedFromSnapshot(volumeName, snapshotName);
            EventWriter.WriteInformation(String.Format("Successfully resynced volume [{0}] from snapshot [{1}].", volumeName, snapshotName));
        }
        #endregion VSS Hardware Provider

        #region iSCSI

        public static void TraceUsingIscsiPath(string initiatorPortal, string targetPortal)
        {
            VssEventSource.Log.UsingIscsiPath(initiatorPortal, targetPortal);
            EventWriter.WriteInformation(String.Format("Using iSCSI path from initiator portal [{0}] to target portal [{1}].", initiatorPortal, targetPortal));
        }

        public static void TraceIscsiLogonFailed(string target, string initiatorName, uint initiatorPortIndex, string targetPortal, Exception exception)
        {
            VssEventSource.Log.IscsiLogonFailed(target, initiatorName, initiatorPortIndex, targetPortal, exception.ToString());
            // The full exception text goes into both sinks; a null exception throws
            // NullReferenceException before anything is written.
            EventWriter.WriteWarning(String.Format("Failed to connect iSCSI target [{0}] using initiator name [{1}], initiator port index [{2}] and target portal [{3}].\nDetails:\n{4}", target, initiatorName, initiatorPortIndex, targetPortal, exception.ToString()));
        }

        public static void TraceNoIscsiSessionsForTarget(string target)
        {
            VssEventSource.Log.NoIscsiSessionsForTarget(target);
            // This Error-level message follows when no session for the target could be connected;
            // per-path failures are logged separately as warnings by TraceIscsiLogonFailed.
            EventWriter.WriteError(String.Format("Unable to connect any iSCSI sessions for target [{0}].", target));
        }
        #endregion iSCSI
        
        #region Cluster Config
        public static void TraceClusterConfigurationUpdated(string clusterName)
        {
            VssEventSource.Log.ClusterConfigurationUpdated(clusterName);
            EventWriter.WriteInformation(String.Format("Cluster configuration updated for cluster[{0}].", clusterName));
        }

        public static void TraceInvalidConfigurationFile(string exceptionMessage)
        {
            VssEventSource.Log.InvalidConfigurationFile(exceptionMessage);
            // exceptionMessage sits directly before "A new clusterinfo.xml file", with one space
            // between, so its own punctuation ends that sentence.
            EventWriter.WriteWarning(String.Format("The clusterinfo.xml file is invalid: {0} A new clusterinfo.xml file " +
                "will be created and the old one renamed with an .invalid extension.", exceptionMessage));
        }
        #endregion Cluster Config

        #region Misc
        /// <summary>
        /// When methodName is omitted, the language fills in the calling member's name; "&lt;no
        /// method name&gt;" appears only if a caller passes it explicitly or no member name exists.
        /// </summary>
        public static MethodTracer TraceMethod(string callerName, [CallerMemberName] string methodName = "<no method name>")
        {
            return new MethodTracer(callerName, methodName);
        }

        /// <summary>
        /// Runs action on each item immediately and in enumeration order; it is not deferred like
        /// LINQ operators.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> sourceCollection, Action<T> action)
        {
            // Both arguments are checked before enumeration starts, so a null argument throws
            // ArgumentNullException even when nothing would be iterated.
            if (sourceCollection == null)
            {
                throw new ArgumentNullException(nameof(sourceCollection));
            }

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // An exception thrown by action propagates at once, and the remaining items are not
            // visited.
            foreach (var item in sourceCollection)
            {
                action(item);
            }
        }
        #endregion
    }
}
