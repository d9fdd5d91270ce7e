/*
 * Packs and unpacks a nine-byte frame header, optionally followed by a payload, all held in one
 * growable byte array. Bytes 0 to 3 pack a 4-bit scope, an 8-bit value type and a 20-bit parameter
 * ID across nibble boundaries. Bytes 4 to 7 hold either an inline value of up to four bytes or the
 * payload length, and byte 8 is the XOR of bytes 0 to 7. Each setter reshapes the array through
 * adjust_buffer, which keeps bytes 0 to 3, then writes its fields and recomputes byte 8 last.
 * Received headers enter through SetFromHeader, which checks the checksum and grows the array to
 * fit the announced payload for types that are not small.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

namespace eve {
    /// <summary>
    /// Values of the low nibble of byte 0; IsScope compares against them by their byte value, so
    /// their order fixes the wire numbers, from 0 for UnKnown to 4 for DataValue.
    /// </summary>
    public enum syvelinEProtocolDataFrameScope : byte {
        UnKnown,
        ServiceType,
        ParmeterID,
        DataType,
        DataValue,
    }

    /// <summary>
    /// Wire codes for the 8-bit type field, 0 for UnKnown up to 13 for BLOB; the order matters
    /// because SetTypeValue stores the cast byte, and IsSmallFrame splits the codes into inline
    /// types (0 to 10) and payload types (Double, String, BLOB).
    /// </summary>
    public enum syvelinEValue : byte {
        UnKnown,
        Bool,
        Char,
        UChar,
        Short,
        UShort,
        Int,
        UInt,
        Long,
        ULong,
        Float,
        Double,
        String,
        BLOB,
    }

    /// <summary>
    /// Owns one byte array of at least the nine header bytes; its length decides how data is read,
    /// since a header-only array means the value sits inline in bytes 4 to 7, while a longer array
    /// means bytes 4 to 7 count the payload bytes from index 9 on.
    /// </summary>
    public class syvelinEdenFrame : syvelinIEdenFrame {

        /// <summary>
        /// Four packed field bytes, four value-or-length bytes and one checksum byte; index 8, used
        /// throughout, is the checksum slot.
        /// </summary>
        public const uint SYVELIN_EDEN_FRAM_HEADER_SIZE = 9;

        #region CAPI syvelinEdenFrame Macro.

        /// <summary>
        /// Joins two bytes little-endian, low first: l = 0x34, h = 0x12 gives 0x1234.
        /// </summary>
        public static ushort SYVELIN_MAKEWORD(byte l, byte h) { return (ushort)((l & 0xff) | ((h & 0xff) << 8)); }

        /// <summary>
        /// Joins two 16-bit halves with l in the low half: l = 0x0003, h = 0x0000 gives 3, which is
        /// how bytes 4 to 7 become the payload length.
        /// </summary>
        public static uint SYVELIN_MAKEDWORD(ushort l, ushort h) { return (((uint)l) & 0xFFFF) | (((uint)(h & 0xFFFF)) << 16); }

        /// <summary>
        /// XOR of the first eight bytes; p8 must hold at least eight, and the result belongs in
        /// byte 8, so an all-zero header checks to 0 and any single flipped bit in bytes 0 to 7
        /// changes the result.
        /// </summary>
        public static byte SYVELIN_EDEN_FRAME_GET_CHK(byte[] p8) {
            return (byte)(p8[0] ^ p8[1] ^ p8[2] ^ p8[3] ^ p8[4] ^ p8[5] ^ p8[6] ^ p8[7]);
        }
        /// <summary>
        /// The scope is the low nibble of byte 0, so only values 0 to 15 fit.
        /// </summary>
        public static byte SYVELIN_EDEN_FRAME_GET_FRAMESCOPE(byte byte0) { return (byte)(byte0 & 0x0F); }
        /// <summary>
        /// The type code spans two nibbles: the high nibble of byte 0 gives its low four bits and
        /// the low nibble of byte 1 its high four, so byte 0 = 0xB0 with byte 1 = 0x00 gives 0x0B,
        /// the Double code.
        /// </summary>
        public static byte SYVELIN_EDEN_FRAME_GET_TYPEVALUE(byte byte0, byte byte1) { return (byte)(((byte0 >> 4) & 0x0F) | ((byte1 & 0x0F) << 4)); }
        /// <summary>return uint20  (byte1 >> 4) & 0x0F | (byte2 << 4) | (byte3 << 12)</summary>
        public static uint SYVELIN_EDEN_FRAME_GET_PARAMETERID(byte byte1, byte byte2, byte byte3) {
            // Worked case: byte1 = 0x50, byte2 = 0x34, byte3 = 0x12 gives 5 | (0x1234 << 4) =
            // 0x12345; the result never exceeds 0xFFFFF.
            return (uint)((((byte)(byte1 >> 4) & 0x0F) | (SYVELIN_MAKEWORD(byte2, byte3) << 4)) & 0xFFFFF);
        }
        public static uint SYVELIN_EDEN_FRAME_GET_DATASIZE(byte byte4, byte byte5, byte byte6, byte byte7) {
            // Bytes 4 to 7 read as a little-endian uint, so 0x03, 0x00, 0x00, 0x00 gives 3.
            return SYVELIN_MAKEDWORD(SYVELIN_MAKEWORD(byte4, byte5), SYVELIN_MAKEWORD(byte6, byte7));
        }

        /// <summary>
        /// Small types keep their value inside bytes 4 to 7 and need no payload; Double, String,
        /// BLOB and any code outside the enum fall through to false, so reinterpret_frame treats
        /// them as carrying a payload whose length is in bytes 4 to 7.
        /// </summary>
        public static bool IsSmallFrame(byte typeValue) {
            switch (((syvelinEValue)typeValue)) {
                case syvelinEValue.UnKnown:
                case syvelinEValue.Bool:
                case syvelinEValue.Char:
                case syvelinEValue.UChar:
                case syvelinEValue.Short:
                case syvelinEValue.UShort:
                case syvelinEValue.Int:
                case syvelinEValue.UInt:
                case syvelinEValue.Long:
                case syvelinEValue.ULong:
                case syvelinEValue.Float:
                    return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Replaced by a new array, not resized, whenever the length changes, so an array obtained
        /// earlier from GetBufferPtr keeps pointing at the old bytes after any call that
        /// reallocates.
        /// </summary>
        private byte[] m_pBuffer = new byte[SYVELIN_EDEN_FRAM_HEADER_SIZE];

        public syvelinEdenFrame()
        {
            // Zeroes the nine bytes; an all-zero header has checksum 0, which the next line
            // stores.
            reset_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }

        public void Reset(){
            // Same steps as the constructor, so a payload frame shrinks back to nine zero bytes
            // with a matching checksum.
            reset_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }

        /// <summary>
        /// Matches on the 20-bit parameter ID only; scope and type are not compared.
        /// </summary>
        public bool IsCommand(syvelinEEveCommand eCmdType) { return (GetParameterID() == ((uint)eCmdType)) ? true : false; }
        /// <summary>
        /// Compares the low nibble of byte 0 with the enum's byte value.
        /// </summary>
        public bool IsScope(syvelinEProtocolDataFrameScope eScopeType) { return (GetFrameScope() == ((byte)eScopeType)) ? true : false; }

        /// <summary>
        /// Returns 1 when the array is not exactly nine bytes, 2 when byte 8 disagrees with the XOR
        /// of bytes 0 to 7, and 0 on success; on 1 the frame is untouched, but on 2 it already
        /// holds the rejected bytes.
        /// </summary>
        public int SetFromHeader(byte[] p9bytes) {
            if (p9bytes.Length != SYVELIN_EDEN_FRAM_HEADER_SIZE)
                return 1;
            // Shrinks a previous payload frame to nine bytes first, so the copy below overwrites
            // the whole array.
            reset_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            System.Buffer.BlockCopy(p9bytes, 0, m_pBuffer, 0, (int)SYVELIN_EDEN_FRAM_HEADER_SIZE);
            if (HasValidCHK() == false) {
                Console.WriteLine("[Invalid Checksum][" + DumpFrameToString() + "]");
                return 2;
            }
            // For payload types this grows the array to 9 plus the length in bytes 4 to 7, with
            // the payload bytes zero; small types stay at nine bytes.
            reinterpret_frame();
            return 0;
        }

        public void SetFrameScope(byte type) {
            // Keeps the high nibble of byte 0, which belongs to the type field; scope values above
            // 15 lose their upper bits.
            m_pBuffer[0] = (byte)((type & 0x0F) | (m_pBuffer[0] & 0xF0));
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetTypeValue(byte type) {
            // The low four bits of type go to the high nibble of byte 0 and the high four to the
            // low nibble of byte 1, leaving the scope and parameter ID bits in place; BLOB (13)
            // sets the high nibble of byte 0 to 0xD and the low nibble of byte 1 to 0.
            m_pBuffer[0] = (byte)((m_pBuffer[0] & 0x0F) | ((type << 4) & 0xF0));
            m_pBuffer[1] = (byte)((m_pBuffer[1] & 0xF0) | ((type >> 4) & 0x0F));
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetParameterID(uint prmID) {
            // GetBytes follows the machine byte order; on little-endian hosts bytes[0] is the
            // least significant byte, which the shifts below place as bits 0 to 7 of the ID.
            var bytes = System.BitConverter.GetBytes(prmID);
            // Worked case for 0x12345: bytes are 0x45, 0x23, 0x01, so byte 1 gets high nibble 5,
            // byte 2 becomes 0x34 and byte 3 becomes 0x12; bits above 19 are dropped.
            m_pBuffer[1] = (byte)((m_pBuffer[1] & 0x0F) | ((bytes[0] & 0x0F) << 4));
            m_pBuffer[2] = (byte)((bytes[0] >> 4) | ((bytes[1] & 0x0F) << 4));
            m_pBuffer[3] = (byte)((bytes[1] >> 4) | ((bytes[2] & 0x0F) << 4));
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }

        public void SetAsData(byte[] pData){
            // Keeps bytes 0 to 3, and for non-empty pData leaves its length in bytes 4 to 7, so
            // the header announces the payload copied below.
            adjust_buffer((uint)(SYVELIN_EDEN_FRAM_HEADER_SIZE + pData.Length));
            SetTypeValue((byte)syvelinEValue.BLOB);
            System.Buffer.BlockCopy(pData, 0, m_pBuffer, (int)SYVELIN_EDEN_FRAM_HEADER_SIZE, pData.Length);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsBool(bool val) {
            // Shrinks a payload frame back to nine bytes; when the array is already nine bytes the
            // old inline value survives, which is why the unused bytes 5 to 7 are cleared below.
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.Bool);
            m_pBuffer[4] = val ? (byte)1 : (byte)0;
            m_pBuffer[5] = m_pBuffer[6] = m_pBuffer[7] = 0;
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsChar(char val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.Char);
            // Keeps only the low 8 bits of the UTF-16 char: 'A' (0x41) fits, while a character
            // above 0xFF loses its high byte.
            m_pBuffer[4] = (byte)val;
            m_pBuffer[5] = m_pBuffer[6] = m_pBuffer[7] = 0;
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsUChar(byte val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.UChar);
            m_pBuffer[4] = val;
            m_pBuffer[5] = m_pBuffer[6] = m_pBuffer[7] = 0;
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsShort(short val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.Short);
            // Little-endian in bytes 4 and 5: -2 (0xFFFE) stores 0xFE then 0xFF, and GetAsShort
            // reads it back from index 4 while the array is header-only.
            m_pBuffer[4] = (byte)(val & 0xFF);
            m_pBuffer[5] = (byte)((val >> 8) & 0xFF);
            m_pBuffer[6] = m_pBuffer[7] = 0;
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsUShort(ushort val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.UShort);
            m_pBuffer[4] = (byte)(val & 0xFF);
            m_pBuffer[5] = (byte)((val >> 8) & 0xFF);
            m_pBuffer[6] = m_pBuffer[7] = 0;
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsInt(int val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.Int);
            m_pBuffer[4] = (byte)(val & 0xFF);
            m_pBuffer[5] = (byte)((val >> 8) & 0xFF);
            m_pBuffer[6] = (byte)((val >> 16) & 0xFF);
            m_pBuffer[7] = (byte)((val >> 24) & 0xFF);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsUInt(uint val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.UInt);
            m_pBuffer[4] = (byte)(val & 0xFF);
            m_pBuffer[5] = (byte)((val >> 8) & 0xFF);
            m_pBuffer[6] = (byte)((val >> 16) & 0xFF);
            m_pBuffer[7] = (byte)((val >> 24) & 0xFF);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsLong(long val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.Long);
            // Only the low 32 bits fit the inline bytes, so 0x100000005 is stored as 5; GetAsLong
            // likewise reads four bytes.
            m_pBuffer[4] = (byte)(val & 0xFF);
            m_pBuffer[5] = (byte)((val >> 8) & 0xFF);
            m_pBuffer[6] = (byte)((val >> 16) & 0xFF);
            m_pBuffer[7] = (byte)((val >> 24) & 0xFF);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsULong(ulong val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.ULong);
            // Same four-byte limit as SetAsLong, matching the 32-bit read in GetAsULong.
            m_pBuffer[4] = (byte)(val & 0xFF);
            m_pBuffer[5] = (byte)((val >> 8) & 0xFF);
            m_pBuffer[6] = (byte)((val >> 16) & 0xFF);
            m_pBuffer[7] = (byte)((val >> 24) & 0xFF);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsFloat(float val) {
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE);
            SetTypeValue((byte)syvelinEValue.Float);
            // Four IEEE 754 bytes in machine order, read back by GetAsFloat with BitConverter in
            // the same order.
            var data = System.BitConverter.GetBytes(val);
            m_pBuffer[4] = data[0];
            m_pBuffer[5] = data[1];
            m_pBuffer[6] = data[2];
            m_pBuffer[7] = data[3];
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }

        public void SetAsDouble(double val) {
            // A double needs eight bytes, more than the inline slot, so it becomes a 17-byte
            // payload frame with 8 written to bytes 4 to 7 and the value at 9 to 16.
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE + 8);
            SetTypeValue((byte)syvelinEValue.Double);
            var data = System.BitConverter.GetBytes(val);
            m_pBuffer[9] = data[0];
            m_pBuffer[10] = data[1];
            m_pBuffer[11] = data[2];
            m_pBuffer[12] = data[3];
            m_pBuffer[13] = data[4];
            m_pBuffer[14] = data[5];
            m_pBuffer[15] = data[6];
            m_pBuffer[16] = data[7];
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }
        public void SetAsString(string str) {
            var enc = new System.Text.UTF8Encoding();
            // The trailing NUL is part of the payload: "hi" becomes 3 bytes, a 12-byte array and a
            // length of 3; an empty or null str still yields one byte, so the frame always has a
            // payload.
            var bytes = enc.GetBytes(str + '\0');
            adjust_buffer((uint)(SYVELIN_EDEN_FRAM_HEADER_SIZE + bytes.Length));
            SetTypeValue((byte)syvelinEValue.String);
            System.Buffer.BlockCopy(bytes, 0, m_pBuffer, (int)SYVELIN_EDEN_FRAM_HEADER_SIZE, bytes.Length);
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
        }

        /// <summary>Set as specified type with value converted.</summary>
        /// <param name="val">Value to be set.</param>
        public int SetValueWithCast(object val) {
            // Returns -1 for null input or when the current type code has no case (UnKnown or
            // codes above 13), leaving the frame unchanged.
            if (val == null)
                return -1;
            // The conversion target comes from the type already in the header, so the type must be
            // set beforehand; Convert throws on input it cannot parse or that overflows the
            // target, such as 300 for UChar.
            switch (GetTypeValue()) {
                case (byte)syvelinEValue.String:
                    SetAsString(val.ToString());
                    break;
                case (byte)syvelinEValue.Bool:
                    SetAsBool(Convert.ToBoolean(val));
                    break;
                case (byte)syvelinEValue.Char:
                    SetAsChar(Convert.ToChar(val));
                    break;
                case (byte)syvelinEValue.Double:
                    // Double and Float parse strings with the invariant culture, so "1.5" is read
                    // with a dot separator whatever the host locale; the other numeric cases pass
                    // no format provider.
                    SetAsDouble(Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case (byte)syvelinEValue.Float:
                    SetAsFloat(Convert.ToSingle(val, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case (byte)syvelinEValue.Int:
                    SetAsInt(Convert.ToInt32(val));
                    break;
                case (byte)syvelinEValue.Long:
                    SetAsLong(Convert.ToInt64(val));
                    break;
                case (byte)syvelinEValue.Short:
                    SetAsShort(Convert.ToInt16(val));
                    break;
                case (byte)syvelinEValue.UChar:
                    SetAsUChar(Convert.ToByte(val));
                    break;
                case (byte)syvelinEValue.UInt:
                    SetAsUInt(Convert.ToUInt32(val));
                    break;
                case (byte)syvelinEValue.ULong:
                    SetAsULong(Convert.ToUInt64(val));
                    break;
                case (byte)syvelinEValue.UShort:
                    SetAsUShort(Convert.ToUInt16(val));
                    break;
                case (byte)syvelinEValue.BLOB:
                    // A byte array is stored as is; any other object goes through BinaryFormatter,
                    // which throws if its type is not serializable.
                    if (val is byte[])
                        SetAsData((byte[])val);
                    else {
                        var formatter = new BinaryFormatter();
                        MemoryStream stream = new MemoryStream();
                        formatter.Serialize(stream, val);
                        SetAsData(stream.ToArray());
                    }
                    break;
                default:
                    return -1;
            }
            return 0;
        }

        public string DumpFrameToString(int maxDataLength = -1) {
            // Fixed-width hex fields for scope, type, parameter ID, data size and checksum, then
            // the data bytes; a fresh frame prints
            // [EDEN][0x0][0x00][0x00000][0x00000004][0x00][0x00 0x00 0x00 0x00 ].
            string dataDump = string.Format("[EDEN][0x{0:X1}][0x{1:X2}][0x{2:X5}][0x{3:X8}][0x{4:X2}][",
            GetFrameScope(), GetTypeValue(), GetParameterID(), GetDataSize(), GetCHK());
            uint size = GetDataSize();
            // For a header-only array the size is 4 and GetDataPtrIndex is 4, so the inline bytes
            // 4 to 7 are listed.
            for (uint j = 0; j < size; ++j) {
                dataDump += string.Format("0x{0:X2} ", GetBufferPtr()[GetDataPtrIndex() + j]);
                // The cut happens after byte j is appended, so maxDataLength = 2 lists three bytes
                // then "..."; the default -1 never equals the unsigned j, so everything is listed.
                if (j == maxDataLength) {
                    dataDump += "...";
                    break;
                }
            }
            dataDump += "]";

            return dataDump;
        }

        // retrieve getter
        public byte GetCHK() { return m_pBuffer[8]; }
        /// <summary>
        /// Recomputes the XOR over bytes 0 to 7 and compares it with the stored byte 8.
        /// </summary>
        public bool HasValidCHK() { return (m_pBuffer[8] == SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer)) ? true : false; }
        public bool IsSmallFrame() { return IsSmallFrame(GetTypeValue()); }

        /// <summary>return byte[m_pBufferSize]</summary>
        public byte[] GetBufferPtr() { return m_pBuffer; }

        /// <summary>return int m_pBufferSize</summary>
        public uint GetBufferSize() { return (uint)m_pBuffer.Length; }

        /// <summary>m_pBuffer[0] & 0x0F</summary>
        public byte GetFrameScope() { return SYVELIN_EDEN_FRAME_GET_FRAMESCOPE(m_pBuffer[0]); }

        /// <summary>(m_pBuffer[0] >> 4) & 0x0F | (m_pBuffer[1] & 0x0F) << 4</summary>
        public byte GetTypeValue() { return SYVELIN_EDEN_FRAME_GET_TYPEVALUE(m_pBuffer[0], m_pBuffer[1]); }

        public uint GetParameterID() { return SYVELIN_EDEN_FRAME_GET_PARAMETERID(m_pBuffer[1], m_pBuffer[2], m_pBuffer[3]); }

        /// <summary>
        /// Header-only arrays carry their value inline from byte 4; longer arrays start their
        /// payload at byte 9.
        /// </summary>
        public uint GetDataPtrIndex() { return (uint) ((m_pBuffer.Length > SYVELIN_EDEN_FRAM_HEADER_SIZE) ? SYVELIN_EDEN_FRAM_HEADER_SIZE : 4); }

        /// <summary>buf.length > header.size ? get buffers datasize : return 4 </summary>
        public uint GetDataSize() { return (uint)((m_pBuffer.Length > SYVELIN_EDEN_FRAM_HEADER_SIZE) ? SYVELIN_EDEN_FRAME_GET_DATASIZE(m_pBuffer[4], m_pBuffer[5], m_pBuffer[6], m_pBuffer[7]) : 4); }

        public uint[] GetDataAsUInt32Array() {
            if (GetTypeValue() == (uint)syvelinEValue.BLOB) {
                // Only BLOB frames convert; a length that is not a multiple of four drops the
                // remainder, so 10 bytes give two values, and values use the machine byte order.
                uint[] arr = new uint[GetDataSize() / 4];
                for (int i = 0; i < arr.Length; i++) {
                    arr[i] = BitConverter.ToUInt32(m_pBuffer, (int)GetDataPtrIndex() + i * 4);
                }
                return arr;
            }
            return null;
        }

        /// <summary>buffer[4] > 0 ? True : False</summary>
        public bool GetAsBool() { return (m_pBuffer[4] > 0 ? true : false); }

        /// <summary>(char) buffer[4]</summary>
        public char GetAsChar() { return (char)m_pBuffer[4]; }

        /// <summary>return buffer[4]</summary>
        public byte GetAsUChar() { return m_pBuffer[4]; }

        /// <summary>return System.BitConverter.ToInt16(buffer, 4)</summary>
        public short GetAsShort() { return System.BitConverter.ToInt16(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>return System.BitConverter.ToUInt16(buffer, 4)</summary>
        public ushort GetAsUShort() { return System.BitConverter.ToUInt16(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>return System.BitConverter.ToInt32(buffer, 4)</summary>
        public int GetAsInt() { return System.BitConverter.ToInt32(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>return System.BitConverter.ToUInt32(buffer, 4)</summary>
        public uint GetAsUInt() { return System.BitConverter.ToUInt32(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>return System.BitConverter.ToInt32(buffer, 4)</summary>
        public long GetAsLong() { return System.BitConverter.ToInt32(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>return System.BitConverter.ToUInt32(buffer, 4)</summary>
        public ulong GetAsULong() { return System.BitConverter.ToUInt32(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>Get frame data with formated value as string type.</summary>
        public string GetAsString() {
            // Types without a case, UnKnown included, yield the literal "UnKnown".
            string dataStr = "UnKnown";
            switch (GetTypeValue()) {
                // extract string type value
                case (byte)syvelinEValue.String:
                    // Decodes every byte after the header and removes all NUL characters, the
                    // terminator added by SetAsString as well as any embedded ones.
                    dataStr = Encoding.UTF8.GetString(m_pBuffer, (int)SYVELIN_EDEN_FRAM_HEADER_SIZE, m_pBuffer.Length - (int)(SYVELIN_EDEN_FRAM_HEADER_SIZE)).Replace("\0", "");
                    break;
                // extract bool type value
                case (byte)syvelinEValue.Bool:
                    dataStr = GetAsBool() + "";
                    break;
                // extract char type value
                case (byte)syvelinEValue.Char:
                    dataStr = GetAsChar() + "";
                    break;
                // extract double type value
                case (byte)syvelinEValue.Double:
                    // Numeric text here uses the current culture, so 1.5 prints as "1,5" under a
                    // locale with a comma decimal separator.
                    dataStr = GetAsDouble() + "";
                    break;
                case (byte)syvelinEValue.Float:
                    dataStr = GetAsFloat() + "";
                    break;
                case (byte)syvelinEValue.Int:
                    dataStr = GetAsInt() + "";
                    break;
                case (byte)syvelinEValue.Long:
                    dataStr = GetAsLong() + "";
                    break;
                case (byte)syvelinEValue.Short:
                    dataStr = GetAsShort() + "";
                    break;
                case (byte)syvelinEValue.UChar:
                    dataStr = GetAsUChar() + "";
                    break;
                case (byte)syvelinEValue.UInt:
                    dataStr = GetAsUInt() + "";
                    break;
                case (byte)syvelinEValue.ULong:
                    dataStr = GetAsULong() + "";
                    break;
                case (byte)syvelinEValue.UShort:
                    dataStr = GetAsUShort() + "";
                    break;
                case (byte)syvelinEValue.BLOB:
                    dataStr = "";
                    // Lists the payload bytes in hex, or the inline bytes 4 to 7 when the array is
                    // header-only.
                    var size = GetDataSize();
                    for (uint i = 0; i < size; ++i) {
                        dataStr += string.Format("0x{0:X2} ", GetBufferPtr()[GetDataPtrIndex() + i]);
                    }
                    break;
            }
            return dataStr;
        }

        /// <summary>Get frame data with formated value as object type.</summary>
        public object GetAsObject() {
            // Returns null for types without a case; numeric types come back boxed in their C#
            // type, with Long and ULong holding values read from four bytes.
            object retVal = null;
            switch (GetTypeValue()) {
                // extract string type value
                case (byte)syvelinEValue.String:
                    // Unlike GetAsString, the last byte, where SetAsString puts its terminator, is
                    // excluded before decoding; remaining NULs are still stripped.
                    retVal = Encoding.UTF8.GetString(m_pBuffer, (int)SYVELIN_EDEN_FRAM_HEADER_SIZE, m_pBuffer.Length - (int)(SYVELIN_EDEN_FRAM_HEADER_SIZE) - 1).Replace("\0", "");
                    break;
                // extract bool type value
                case (byte)syvelinEValue.Bool:
                    retVal = GetAsBool();
                    break;
                // extract char type value
                case (byte)syvelinEValue.Char:
                    retVal = GetAsChar();
                    break;
                // extract double type value
                case (byte)syvelinEValue.Double:
                    retVal = GetAsDouble();
                    break;
                // extract float type value
                case (byte)syvelinEValue.Float:
                    retVal = GetAsFloat();
                    break;
                // extract int type value
                case (byte)syvelinEValue.Int:
                    retVal = GetAsInt();
                    break;
                // extract long type value
                case (byte)syvelinEValue.Long:
                    retVal = GetAsLong();
                    break;
                // extract short type value
                case (byte)syvelinEValue.Short:
                    retVal = GetAsShort();
                    break;
                // extract uchar type value
                case (byte)syvelinEValue.UChar:
                    retVal = GetAsUChar();
                    break;
                // extract uint type value
                case (byte)syvelinEValue.UInt:
                    retVal = GetAsUInt();
                    break;
                // extract ulong type value
                case (byte)syvelinEValue.ULong:
                    retVal = GetAsULong();
                    break;
                // extract ushort type value
                case (byte)syvelinEValue.UShort:
                    retVal = GetAsUShort();
                    break;
                case (byte)syvelinEValue.BLOB:
                    {
                        // Copies the data into a new array, so the result stays valid after the
                        // frame changes.
                        var dsize = GetDataSize();
                        byte[] data = new byte[dsize];
                        for (uint j = 0; j < dsize; ++j) {
                            data[j] = GetBufferPtr()[GetDataPtrIndex() + j];
                        }
                        retVal = data;
                        break;
                    }
            }
            return retVal;
        }

        /// <summary>return System.BitConverter.ToSingle(buffer, 4)</summary>
        public float GetAsFloat() { return System.BitConverter.ToSingle(m_pBuffer, (int)GetDataPtrIndex()); }

        /// <summary>return System.BitConverter.ToDouble(buffer, 9)</summary>
        public double GetAsDouble() { return (GetTypeValue() == (byte)syvelinEValue.Double) ? BitConverter.ToDouble(m_pBuffer, (int)SYVELIN_EDEN_FRAM_HEADER_SIZE) : 0.0; }

        // ====== 인터널 유틸 펑션 ======
        ///<summary>reset buffer to new allocate as size and return with zero-padding.</summary> 
        private byte[] reset_buffer(uint size) {
            // same as size, just fill zero.
            if (size == m_pBuffer.Length) {
                // A same-size reset only zeroes and writes no length into bytes 4 to 7;
                // adjust_buffer returns before reaching here when sizes match, so this path is
                // taken only with the header size.
                for (uint i = 0; i < size; i++)
                    m_pBuffer[i] = 0;
                return m_pBuffer;
            }
            // else new allocate with specified size
            if (size < SYVELIN_EDEN_FRAM_HEADER_SIZE)
                size = SYVELIN_EDEN_FRAM_HEADER_SIZE;
            // Sizes below nine are raised to nine so the header slots always exist.
            m_pBuffer = new byte[size];
            for (uint i = 0; i < size; i++)
                m_pBuffer[i] = 0;
            // Writes the payload length little-endian, so size 12 gives 3, 0, 0, 0 in bytes 4 to
            // 7; header-only arrays keep zeros there.
            if (size > SYVELIN_EDEN_FRAM_HEADER_SIZE) {
                var dsize = size - SYVELIN_EDEN_FRAM_HEADER_SIZE;
                m_pBuffer[4] = (byte)(dsize & 0xFF);
                m_pBuffer[5] = (byte)((dsize >> 8) & 0xFF);
                m_pBuffer[6] = (byte)((dsize >> 16) & 0xFF);
                m_pBuffer[7] = (byte)((dsize >> 24) & 0xFF);
            }
            return m_pBuffer;
        }

        /// <summary>try to re-allocate buffer as specified size.</summary> 
        private byte[] adjust_buffer(uint size) {
            // Same length keeps everything, including bytes 4 to 7 and any payload.
            if (size == m_pBuffer.Length)
                return m_pBuffer;
            // save header data.
            var header = new byte[4] { m_pBuffer[0], m_pBuffer[1], m_pBuffer[2], m_pBuffer[3] };
            reset_buffer(size);
            // restore header data....
            m_pBuffer[0] = header[0];
            m_pBuffer[1] = header[1];
            m_pBuffer[2] = header[2];
            m_pBuffer[3] = header[3];
            return m_pBuffer;
        }

        private bool reinterpret_frame() {
            if (IsSmallFrame()) return true;
            // The length comes straight from bytes 4 to 7; a length of 0 leaves the nine-byte
            // array as it is.
            var size = SYVELIN_EDEN_FRAME_GET_DATASIZE(m_pBuffer[4], m_pBuffer[5], m_pBuffer[6], m_pBuffer[7]);
            adjust_buffer(SYVELIN_EDEN_FRAM_HEADER_SIZE + size);
            // The resize writes the same length back and restores bytes 0 to 3, so this yields the
            // checksum that was already verified.
            m_pBuffer[8] = SYVELIN_EDEN_FRAME_GET_CHK(m_pBuffer);
            return true;
        }
    }
}
