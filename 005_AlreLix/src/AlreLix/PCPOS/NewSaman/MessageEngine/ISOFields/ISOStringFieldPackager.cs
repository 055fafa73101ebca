/*
 * Base of the field packagers in HypercomPackager's table. Subclasses choose a Padder, an
 * Interpreter and a Prefixer, and pack and unpack chain them in the same order in both directions.
 * Packing pads the value to the set length, writes the length prefix and then the interpreted
 * body. Unpacking reads the prefix, or uses the set length when the prefixer gives none, and
 * reports the bytes used so the caller can find the next field.
 */
using System;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;

namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{
    /// <summary>
    /// Packs one ISO-8583 field: the value is padded, its length written by the prefixer and its text by the interpreter.
    /// </summary>
    public abstract class ISOStringFieldPackager
    {
        protected bool pad;
        /// <summary>
        /// The fixed length, or the largest allowed for a variable field. It is 0 after the short
        /// constructor until setLength is called.
        /// </summary>
        private int length;
        private readonly string description;
        private readonly Padder padder;
        private Interpreter interpreter;
        private readonly Prefixer prefixer;

        protected ISOStringFieldPackager(Padder padder, Interpreter interpreter, Prefixer prefixer)
            : this(0, null, padder, interpreter, prefixer)
        {
        }

        protected ISOStringFieldPackager(int len, string description, Padder padder, Interpreter interpreter, Prefixer prefixer)
        {
            length = len;
            this.description = description;
            this.padder = padder;
            this.interpreter = interpreter;
            this.prefixer = prefixer;
        }

        protected void checkLength(int len, int maxLength)
        {
            if (len > maxLength)
                throw new ArgumentException($"Length {len} too long for {GetType().Name} ({maxLength})");
        }

        public virtual void setLength(int len)
        {
            length = len;
        }

        public virtual void setPad(bool pad)
        {
            this.pad = pad;
        }

        public void setInterpreter(Interpreter interpreter)
        {
            this.interpreter = interpreter;
        }

        public byte[] pack(string value)
        {
            // A null value packs as empty text; the padder gets the length so it can fill a field
            // up to it.
            string data = padder.pad(value ?? string.Empty, length);
            // Checked after padding, so a value longer than the field is refused rather than cut.
            if (data.Length > length)
                throw new ArgumentException($"Field {description}: length {data.Length} exceeds {length}");
            // The prefix holds the character count of the padded text, taken before
            // interpretation.
            byte[] prefix = prefixer.encodeLength(data.Length);
            byte[] body = interpreter.interpret(data);
            byte[] result = new byte[prefix.Length + body.Length];
            prefix.CopyTo(result, 0);
            body.CopyTo(result, prefix.Length);
            return result;
        }

        /// <returns>the value; consumed = the bytes it took at offset</returns>
        public string unpack(byte[] b, int offset, out int consumed)
        {
            int len = prefixer.decodeLength(b, offset);
            // A negative count from the prefixer falls back to the configured length.
            if (len < 0)
                len = length;
            int prefixLength = prefixer.getPackedLength();
            // The prefix bytes plus the body bytes. The interpreter turns the character count into
            // bytes; if it packs two digits per byte, for example, 6 digits take 3 bytes.
            consumed = prefixLength + interpreter.getPackedLength(len);
            return interpreter.uninterpret(b, offset + prefixLength, len);
        }
    }
}
