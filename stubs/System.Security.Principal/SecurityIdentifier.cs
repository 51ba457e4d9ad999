// Stand-in for System.Security.Principal.SecurityIdentifier, whose .NET implementation throws
// PlatformNotSupportedException off Windows. It is compiled into the library, where a type
// compiled from source takes the place of the referenced one. Only what the library calls:
// reading a binary SID and giving its S-1-... form.
using System;
using System.Buffers.Binary;
using System.Text;

namespace System.Security.Principal
{
    public sealed class SecurityIdentifier
    {
        private readonly string _value;

        /// <summary>
        /// Reads a binary SID: revision byte, sub-authority count, 48-bit big-endian identifier
        /// authority, then the 32-bit little-endian sub-authorities.
        /// </summary>
        public SecurityIdentifier(byte[] binaryForm, int offset)
        {
            if (binaryForm == null)
            {
                throw new ArgumentNullException(nameof(binaryForm));
            }
            if (binaryForm.Length - offset < 8 || binaryForm.Length - offset < 8 + 4 * binaryForm[offset + 1])
            {
                throw new ArgumentOutOfRangeException(nameof(binaryForm), "The binary form of a SID is too short.");
            }

            long authority = 0;
            for (int index = 2; index < 8; index++)
            {
                authority = (authority << 8) | binaryForm[offset + index];
            }

            var text = new StringBuilder();
            text.AppendFormat("S-{0}-{1}", binaryForm[offset], authority);
            for (int index = 0; index < binaryForm[offset + 1]; index++)
            {
                text.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(binaryForm.AsSpan(offset + 8 + 4 * index)));
            }
            _value = text.ToString();
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
