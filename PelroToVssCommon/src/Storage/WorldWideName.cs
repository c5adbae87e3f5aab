/*
 * Holds an eight-byte World Wide Name that is built from bytes or parsed from colon-separated hex.
 * ToString formats it back to that form and Equals compares by byte content. Parse accepts the
 * lowercase output of ToString, so a name round-trips, and Equals and GetHashCode agree on byte
 * content.
 */
using System;
using System.Linq;
using System.Text;

namespace PelroTo.Vss.Common.Storage
{
    public class WorldWideName
    {
        public WorldWideName(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != 8)
            {
                throw new ArgumentException("WWN data must be eight bytes in length.","data");
            }

            // The array is cloned so later changes to the caller's buffer do not alter this
            // instance.
            this.Data = (byte[])data.Clone();
        }

        public byte[] Data { get; }

        public override string ToString()
        {
            var buffer = new StringBuilder();

            foreach (var b in this.Data)
            {
                // Each byte becomes two lowercase hex digits plus a colon, e.g. bytes 01 through
                // 08 give "01:02:03:04:05:06:07:08:" before the trailing colon is removed.
                buffer.AppendFormat("{0:x2}:", b);
            }

            // Trim trailing ':'.
            buffer.Remove(buffer.Length - 1, 1);

            return buffer.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var wwn = obj as WorldWideName;

            return wwn != null && wwn.Data.SequenceEqual(this.Data);
        }

        public override int GetHashCode()
        {
            int hash = 0;

            foreach (var b in this.Data)
            {
                // XOR of all bytes gives a value from 0 to 255 that ignores byte order, so equal
                // names always hash alike while reordered bytes collide.
                hash ^= b;
            }

            return hash;
        }

        /// <summary>
        /// Parses the provided string into a <see cref="WorldWideName"/> instance.
        /// </summary>
        /// <param name="wwnString">A string containing eight colon-delimited hexadecimal byte values.</param>
        /// <returns>A <see cref="WorldWideName"/> instance containing the specified values.</returns>
        public static WorldWideName Parse(string wwnString)
        {
            if (String.IsNullOrWhiteSpace(wwnString))
            {
                throw new ArgumentNullException("wwnString");
            }

            // Splitting yields one part per colon plus one, so exactly seven colons are required,
            // and an empty part from a doubled colon fails the hex parse below.
            var parts = wwnString.Split(':');

            if (parts.Length != 8)
            {
                throw new ArgumentException("The specified string must consist of eight colon-delimited hexadecimal byte values.");
            }

            var bytes = new byte[8];

            for (int i = 0; i < 8; i++)
            {
                // HexNumber accepts upper or lower case digits and surrounding whitespace but no
                // 0x prefix, and a value above FF overflows a byte and is rejected.
                if (!Byte.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    throw new ArgumentException("An invalid hex value was encountered while parsing the WWN string.");
                }
            }

            return new WorldWideName(bytes);
        }
    }
}
