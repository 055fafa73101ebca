/*
 * Holds one ISO-8583 message as values keyed by field number: strings for ordinary fields and a
 * byte array for the MAC. ISOField and ISOBinaryField carry a number and a value into set, which
 * files the value under its number. The message packs itself through the HypercomPackager given to
 * setPackager, so pack and mac_pack need that call first.
 */
using System.Collections.Generic;

namespace AlreLix.PCPOS.NewSaman.MessageEngine
{
    public class ISOField
    {
        internal readonly int fieldNumber;
        internal readonly object value;

        public ISOField(int fieldNumber, string value) : this(fieldNumber, (object)value)
        {
        }

        /// <summary>
        /// Protected, so a field value can only be a string or, through ISOBinaryField, bytes.
        /// </summary>
        protected ISOField(int fieldNumber, object value)
        {
            this.fieldNumber = fieldNumber;
            this.value = value;
        }
    }

    public class ISOBinaryField : ISOField
    {
        public ISOBinaryField(int fieldNumber, byte[] value) : base(fieldNumber, value)
        {
        }
    }

    /// <summary>
    /// An ISO-8583 message between the PC and the terminal: MTI and fields 2-64 (64 = MAC), packed by a HypercomPackager.
    /// </summary>
    public class PcPosMsg
    {
        private readonly string mti;
        /// <summary>
        /// Sorted, so the packager writes fields in ascending number.
        /// </summary>
        internal readonly SortedDictionary<int, object> fields = new SortedDictionary<int, object>();
        private HypercomPackager packager;
        /// <summary>
        /// Empty by default, so a message packs with no header unless setHeader is called.
        /// </summary>
        internal byte[] header = new byte[0];

        public PcPosMsg(string mti)
        {
            this.mti = mti;
        }

        public string getMTI() => mti;

        /// <summary>
        /// Setting a field number again replaces its value.
        /// </summary>
        public void set(ISOField field) => fields[field.fieldNumber] = field.value;

        public bool hasField(int fieldNumber) => fields.ContainsKey(fieldNumber);

        /// <summary>
        /// Null when the field is missing or holds bytes; getBytes likewise gives null for a string
        /// value.
        /// </summary>
        public string getString(int fieldNumber) => fields.TryGetValue(fieldNumber, out var value) ? value as string : null;

        public byte[] getBytes(int fieldNumber) => fields.TryGetValue(fieldNumber, out var value) ? value as byte[] : null;

        public void setPackager(HypercomPackager packager) => this.packager = packager;

        public void setHeader(byte[] header) => this.header = header;

        public byte[] pack() => packager.pack(this, true);

        /// <summary>The packed message without its MAC (field 64): the data the MAC is computed over.</summary>
        public byte[] mac_pack() => packager.pack(this, false);
    }
}
