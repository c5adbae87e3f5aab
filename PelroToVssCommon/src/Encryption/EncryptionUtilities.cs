using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace PelroTo.Vss.Common.Encryption
{
	public static class EncryptionUtilities
	{
        /// <summary>
        /// Serializes an object to a byte array.
        /// </summary>
        /// <param name="graph">The object to be serialized.</param>
        /// <returns>A byte array.</returns>
		public static byte[] SerializeObject(this object graph)
		{
            // Validate program state.
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }

            // Perform conversion.
            var formatter = new BinaryFormatter();

            using (var mem = new MemoryStream())
            {
                formatter.Serialize(mem, graph);

                return mem.ToArray();
            }
		}

        /// <summary>
        /// Deserializes an object from a byte array.
        /// </summary>
        /// <typeparam name="T">The expected type of object.</typeparam>
        /// <param name="data">The byte array containing the serialized object.</param>
        /// <returns>An instance of type T.</returns>
		public static T DeserializeObject<T>(this byte[] data)
		{
            // Validate.
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Deserialize.
			var formatter = new BinaryFormatter();

            try
            {
                using (var mem = new MemoryStream(data))
                {
                    // A payload of another type surfaces as InvalidCastException, not the
                    // ArgumentException below.
                    return (T)formatter.Deserialize(mem);
                }
            }
            catch (SerializationException e)
            {
                throw new ArgumentException("Unable to deserialize an object of the specified type from the provided byte array.", e);
            }
        }

        /// <summary>
        /// Converts an instance of <see cref="System.Security.SecureString"/> to its
        /// corresponding <see cref="System.String"/> instance.
        /// </summary>
        /// <param name="inputString">The input <see cref="System.Security.SecureString"/> instance.</param>
        /// <returns>The converted <see cref="System.String"/> value.</returns>
        /// <remarks>
        /// This method is used to convert the string to the unsecured version so it can be passed
        /// to and consumed by the CLI.
        /// </remarks>
        public static string ToUnsecureString(this SecureString inputString)
        {
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            // The clear text sits in unmanaged memory only until the finally block zeroes and
            // frees it; the returned managed string stays in memory uncleared.
            IntPtr encStrMemAddress = Marshal.SecureStringToGlobalAllocUnicode(inputString);

            try
            {
                return Marshal.PtrToStringUni(encStrMemAddress);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(encStrMemAddress);
            }
        }

        public static SecureString ToSecureString(this string inputString)
        {
            // Empty or whitespace-only input throws ArgumentNullException, even though the value
            // is not null.
            if (String.IsNullOrWhiteSpace(inputString))
            {
                throw new ArgumentNullException("inputString");
            }

            var ss = new SecureString();

            for (int i = 0; i < inputString.Length; i++)
            {
                ss.AppendChar(inputString[i]);
            }

            // Read-only so callers cannot append to or change the stored password.
            ss.MakeReadOnly();

            return ss;
        }

        /// <summary>
        /// Creates a new, padded string from the provided instance using the indicated
        /// character as necessary.
        /// </summary>
        /// <param name="inputString">The input string.</param>
        /// <param name="paddedLength">The length to which the string should be padded.</param>
        /// <param name="paddingChar">The character value used to pad the string as necessary.</param>
        /// <returns>A new, padded string value.</returns>
        public static string PadString(this string inputString, int paddedLength, char paddingChar)
        {
            // If no input, throw.
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            // If already at least padded length, return as is.
            if (inputString.Length >= paddedLength)
            {
                return inputString;
            }

            // Pad as necessary.
            var buffer = new StringBuilder(inputString);

            while (buffer.Length < paddedLength)
            {
                buffer.Append(paddingChar);
            }

            return buffer.ToString();
        }

        /// <summary>
        /// The result is always at least one character longer than both the input and paddedLength:
        /// input "ab" with length 4 gives "ab" plus three padding characters.
        /// </summary>
        public static string PadStringBuggy(this string inputString, int paddedLength, char paddingChar)
        {
            // If no input, throw.
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            // Ensure onwire string is padded out.
            paddedLength = Math.Max(inputString.Length + 1, paddedLength + 1);

            // Pad as necessary.
            var buffer = new StringBuilder(inputString);

            while (buffer.Length < paddedLength)
            {
                buffer.Append(paddingChar);
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Creates a new <see cref="SecureString"/> by padding the specified instance to the indicated length.
        /// </summary>
        /// <param name="inputString">The input <see cref="SecureString"/>.</param>
        /// <param name="paddedLength">The desired length of the output string.</param>
        /// <param name="paddingChar">A character value used to pad the input.</param>
        /// <returns>A padded <see cref="SecureString"/> instance.</returns>
        public static SecureString PadString(this SecureString inputString, int paddedLength, char paddingChar)
        {
            // Validate args.
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            // If already at least padded length, return as is.
            if (inputString.Length >= paddedLength)
            {
                // The same instance is returned, not a copy, when no padding is needed.
                return inputString;
            }

            // Pad as necessary.
            IntPtr encStrMemAddress = Marshal.SecureStringToGlobalAllocUnicode(inputString);

            try
            {
                char[] arr = new char[paddedLength];
                // Pinning stops the garbage collector from moving the array, so no stray copies of
                // the clear text are left behind before it is cleared.
                var arrGCHandle = GCHandle.Alloc(arr, GCHandleType.Pinned);

                try
                {
                    // Copy the input secure string contents into the char array.
                    Marshal.Copy(encStrMemAddress, arr, 0, inputString.Length);

                    // Add padding as necessary.
                    int i;

                    for (i = inputString.Length; i < paddedLength; i++)
                    {
                        arr[i] = paddingChar;
                    }

                    var totalLength = i;

                    // Create a secure string from the character array.
                    var ss = new SecureString();

                    for (i = 0; i < totalLength; i++)
                    {
                        ss.AppendChar(arr[i]);
                    }

                    ss.MakeReadOnly();

                    return ss;
                }
                finally
                {
                    // Clearing runs before unpinning so the clear text is wiped while the array is
                    // still fixed in place.
                    arr.ClearArray();

                    arrGCHandle.Free();
                }
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(encStrMemAddress);
            }
        }

        public static SecureString PadStringBuggy(this SecureString inputString, int paddedLength, char paddingChar)
        {
            // Validate args.
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            // Ensure onwire string is padded out.
            paddedLength = Math.Max(inputString.Length + 1, paddedLength + 1);

            // Pad as necessary.
            IntPtr encStrMemAddress = Marshal.SecureStringToGlobalAllocUnicode(inputString);

            try
            {
                char[] arr = new char[paddedLength];
                var arrGCHandle = GCHandle.Alloc(arr, GCHandleType.Pinned);

                try
                {
                    // Copy the input secure string contents into the char array.
                    Marshal.Copy(encStrMemAddress, arr, 0, inputString.Length);

                    // Add padding as necessary.
                    int i;

                    for (i = inputString.Length; i < paddedLength; i++)
                    {
                        arr[i] = paddingChar;
                    }

                    var totalLength = i;

                    // Create a secure string from the character array.
                    var ss = new SecureString();

                    for (i = 0; i < totalLength; i++)
                    {
                        ss.AppendChar(arr[i]);
                    }

                    ss.MakeReadOnly();

                    return ss;
                }
                finally
                {
                    arr.ClearArray();

                    arrGCHandle.Free();
                }
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(encStrMemAddress);
            }
        }

        /// <summary>
        /// Creates a new string by removing trailing instances of the specified padding character.
        /// </summary>
        /// <param name="inputString">The input string.</param>
        /// <param name="paddingChar">The padding character to be removed.</param>
        public static string RemovePadding(this string inputString, char paddingChar)
        {
            // If no input, throw.
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            int endIndex = inputString.Length;

            while (endIndex > 0 && inputString[endIndex - 1] == paddingChar) { endIndex--; };

            return inputString.Substring(0, endIndex);
        }

        /// <summary>
        /// Creates a new <see cref="SecureString"/> by removing trailing instances of the 
        /// specified padding character.
        /// </summary>
        /// <param name="inputString">The input <see cref="SecureString"/>.</param>
        /// <param name="paddingChar">The padding character to be removed.</param>
        /// <returns>An unpadded <see cref="SecureString"/> instance.</returns>
        public static SecureString RemovePadding(this SecureString inputString, char paddingChar)
        {
            // If no input, throw.
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            IntPtr encStrMemAddress = Marshal.SecureStringToGlobalAllocUnicode(inputString);

            try
            {
                char[] arr = new char[inputString.Length];
                var arrGCHandle = GCHandle.Alloc(arr, GCHandleType.Pinned);

                try
                {
                    // Copy the input secure string contents into the char array.
                    Marshal.Copy(encStrMemAddress, arr, 0, inputString.Length);

                    // Remove any trailing padding characters.
                    int endIndex = inputString.Length;

                    while (endIndex > 0 && arr[endIndex - 1] == paddingChar) { endIndex--; };

                    // Create a secure string from the character array.
                    var ss = new SecureString();

                    for (int i = 0; i < endIndex; i++)
                    {
                        ss.AppendChar(arr[i]);
                    }

                    ss.MakeReadOnly();

                    return ss;
                }
                finally
                {
                    arr.ClearArray();

                    arrGCHandle.Free();
                }
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(encStrMemAddress);
            }
        }

        public static bool SecureEquals(this SecureString string1, SecureString string2)
        {
            // Validate.
            if (string1 == null)
            {
                throw new ArgumentNullException("string1");
            }

            if (string2 == null)
            {
                throw new ArgumentNullException("string2");
            }

            // If the lengths differ, return false.
            if (string1.Length != string2.Length)
            {
                return false;
            }

            // Copy into unmanaged buffers.
            var ssBytes = string1.Length * 2;

            IntPtr stringPtr1 = Marshal.SecureStringToGlobalAllocUnicode(string1);
            IntPtr stringPtr2 = Marshal.SecureStringToGlobalAllocUnicode(string2);

            try
            {
                // Returns at the first differing byte, so the time taken depends on where the
                // strings first differ.
                for (int i = 0; i < ssBytes; i++)
                {
                    if (Marshal.ReadByte(stringPtr1, i) != Marshal.ReadByte(stringPtr2, i))
                    {
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(stringPtr1);
                Marshal.ZeroFreeGlobalAllocUnicode(stringPtr2);
            }
        }

        public static void SecureCopyTo(this SecureString source, SecureString target)
        {
            // Validate.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // Copy the clear text from the source into the target.
            char[] arr = new char[source.Length];
            // The array is pinned before it receives clear text so that it cannot be moved and
            // copied by the collector.
            var arrGCHandle = GCHandle.Alloc(arr, GCHandleType.Pinned);
            IntPtr stringPtr = Marshal.SecureStringToGlobalAllocUnicode(source);

            try
            {
                Marshal.Copy(stringPtr, arr, 0, arr.Length);

                // Throws if the target is read-only; the finally block still wipes the buffers.
                target.Clear();

                foreach (var c in arr)
                {
                    target.AppendChar(c);
                }
            }
            finally
            {
                arr.ClearArray();

                arrGCHandle.Free();

                Marshal.ZeroFreeGlobalAllocUnicode(stringPtr);
            }
        }

		public static void ClearArray<T>(this T[] data)
		{
			if (data != null)
			{
				// Each element is reset to its default value; null arrays are ignored.
				Parallel.For(0, data.Length, i => data[i] = default(T));
			}
		}

		public static T[] CloneArray<T>(this T[] data)
		{
			// Shallow copy: for reference-type elements the objects themselves are shared.
			return (data != null) ? (T[])data.Clone() : null;
		}
	}
}
