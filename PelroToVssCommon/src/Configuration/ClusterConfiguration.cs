/*
 * Holds the connection settings for one cluster. Equals compares identity, address, name and
 * credentials, and checks password contents through EncryptionUtilities.SecureEquals. Clone gives
 * the copy its own SecureString.
 */
using System;
using System.Security;
using PelroTo.Vss.Common.Encryption;

namespace PelroTo.Vss.Common.Configuration
{
	public class ClusterConfiguration
	{
		#region Fields / Properties

		public string ClusterId { get; set; }

		public string MvipAddress { get; set; }

		public string ClusterName { get; set; }

		public string Username { get; set; }

		public SecureString Password { get; set; }

		public string SnapshotPrefix { get; set; }

		public string ClonePrefix { get; set; }

		#endregion

		#region Base Class Implementations

		public override bool Equals(object obj)
		{
			var objConfig = obj as ClusterConfiguration;
			// A null argument and any object that is not a ClusterConfiguration both reach this
			// branch, since the as cast yields null for them.
			if (objConfig == null)
			{
				return false;
			}

			// Unset fields compare equal only to unset fields. SnapshotPrefix and ClonePrefix do not
			// affect equality.
			return string.Equals(ClusterId, objConfig.ClusterId) &&
			       string.Equals(ClusterName, objConfig.ClusterName) &&
			       string.Equals(MvipAddress, objConfig.MvipAddress) &&
			       string.Equals(Username, objConfig.Username) &&
			       (Password == null || objConfig.Password == null
			           ? Password == objConfig.Password
			           : EncryptionUtilities.SecureEquals(Password, objConfig.Password));

		}

		public override int GetHashCode()
		{
			// Hashing only ClusterId keeps equal instances on equal hashes, because Equals also
			// requires matching ClusterId.
			return ClusterId == null ? 0 : ClusterId.GetHashCode();
		}

		public ClusterConfiguration Clone()
		{
			// Strings are shared because they are immutable. Only the SecureString is copied, so
			// disposing or changing the original's password leaves the clone's password usable.
			return new ClusterConfiguration()
			{
				ClusterId = ClusterId,
				ClusterName = ClusterName,
				MvipAddress = MvipAddress,
				Password = Password == null ? null : Password.Copy(),
				Username = Username,
				SnapshotPrefix = SnapshotPrefix,
				ClonePrefix = ClonePrefix
			};
		}

		#endregion
	}
}
