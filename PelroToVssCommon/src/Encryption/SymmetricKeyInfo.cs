using System;

namespace PelroTo.Vss.Common.Encryption
{
	/// <summary>
	/// A simple data structure used to store information about a symmetric key instance.
	/// </summary>
	[Serializable]
    internal class SymmetricKeyInfo
	{
		public byte[] EncryptedIv { get; set; }

		public byte[] EncryptedKey { get; set; }
	}
}
