/*
 * Shortens a Guid to the last eight hex digits of its unhyphenated form.
 */
using System;

namespace PelroTo.Vss.Core.Provider
{
	public static class ExtensionUtils
	{
		public static string ToShortString(this Guid guid)
		{
			var value = guid.ToString("N");
			// Format N always yields 32 characters, so this keeps indexes 24 to 31.
			return value.Substring(value.Length - 8);
		}
	}
}
