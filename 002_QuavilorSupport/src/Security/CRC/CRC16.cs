/*
 * Computes a 16-bit CRC over bytes, ASCII strings or streams through the HashAlgorithm pattern,
 * using a right-shifting, table-driven register. Each constructor takes a 256-entry table for its
 * polynomial from a shared cache, building it the first time. HashCore folds bytes into the
 * register, HashFinal inverts it and returns two bytes with the low byte first, and Initialize
 * resets it to zero. The static Compute overloads run on one shared default instance and turn the
 * two bytes into a short.
 */
using System.Collections;
using System.IO;
using System.Security.Cryptography;

namespace Quavilor.Support.Security.CRC
{
    /// <summary>
    /// http://en.wikipedia.org/wiki/CRC
    /// </summary>
    public class CRC16 : HashAlgorithm
    {
        public const ushort DEFAULT_POLYNOMIAL = 0x8408;

        private const ushort CRC_INITIAL_VALUE = 0x0000;
        private const ushort ALL_ONES = 0xffff;
        /// <summary>
        /// Used by every static Compute overload, both as the hasher and as their lock object.
        /// </summary>
        private static readonly CRC16 _defaultCRC;
        private static readonly Hashtable _crc16TablesCache;
        private ushort[] _crc16Table;
        private ushort _crc;


        /// <summary>
        /// The cache must exist before _defaultCRC is built, because the constructor reads and
        /// fills it.
        /// </summary>
        static CRC16()
        {
            _crc16TablesCache = Hashtable.Synchronized(new Hashtable());
            _defaultCRC = new CRC16();
        }

        public CRC16() : this(DEFAULT_POLYNOMIAL)
        {
        }

        public CRC16(ushort polynomial)
        {
            HashSizeValue = 16;
            // Tables are keyed by the polynomial as an int, so instances with the same polynomial
            // share one array.
            _crc16Table = (ushort[])_crc16TablesCache[(int)polynomial];
            if (_crc16Table == null)
            {
                _crc16Table = BuildCRC16Table(polynomial);
                _crc16TablesCache.Add((int)polynomial, _crc16Table);
            }
            Initialize();
        }

        private static ushort[] BuildCRC16Table(ushort polynomial)
        {
            ushort[] crcTable = new ushort[256];
            // Each entry is the register change for one byte value, taken bit by bit from the low
            // bit, matching how HashCore indexes by the low byte. For row 1 and the default
            // polynomial, the first step sets @checked to 0x8408, and the next seven steps give
            // 0x4204, 0x2102, 0x1081, 0x8C48, 0x4624, 0x2312 and then 0x1189.
            for (ushort row = 0; row < crcTable.Length; row++)
            {
                ushort @checked = 0;
                ushort remainder = row;
                for (byte bit = 0; bit < 8; bit++)
                {
                    if (((@checked ^ remainder) & 0x0001) != 0)
                        @checked = (ushort)((@checked >> 1) ^ polynomial);
                    else
                        @checked >>= 1;
                    remainder >>= 1;
                }
                crcTable[row] = @checked;
            }
            return crcTable;
        }

        public static short Compute(string asciiString)
        {
            // All static overloads share _defaultCRC and reset its register first, so an earlier
            // result does not carry over; the lock keeps concurrent callers from sharing it.
            lock (_defaultCRC)
            {
                _defaultCRC.Initialize();
                return ToInt16(_defaultCRC.ComputeHash(asciiString));
            }
        }

        public static short Compute(Stream inputStream)
        {
            lock (_defaultCRC)
            {
                _defaultCRC.Initialize();
                return ToInt16(_defaultCRC.ComputeHash(inputStream));
            }
        }

        public static short Compute(byte[] buffer)
        {
            lock (_defaultCRC)
            {
                _defaultCRC.Initialize();
                return ToInt16(_defaultCRC.ComputeHash(buffer));
            }
        }

        public static short Compute(byte[] buffer, int offset, int count)
        {
            lock (_defaultCRC)
            {
                _defaultCRC.Initialize();
                return ToInt16(_defaultCRC.ComputeHash(buffer, offset, count));
            }
        }

        /// <summary>
        /// Non-ASCII characters go through the ASCII encoder's replacement fallback before hashing.
        /// </summary>
        public byte[] ComputeHash(string asciiString)
        {
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(asciiString);
            return ComputeHash(buffer);
        }

        /// <summary>
        /// Reads from the stream's current position in 4096-byte blocks until Read returns 0, and
        /// leaves the stream open at its end.
        /// </summary>
        public byte[] ComputeHash(Stream inputStream)
        {
            byte[] buffer = new byte[4096];
            int bytesRead;

            while ((bytesRead = inputStream.Read(buffer, 0, 4096)) > 0)
            {
                HashCore(buffer, 0, bytesRead);
            }

            return HashFinal();
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            return ComputeHash(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// These instance overloads do not call Initialize, so the register carries over between
        /// calls. Call Initialize before hashing a new message on the same instance.
        /// </summary>
        public byte[] ComputeHash(byte[] buffer, int offset, int count)
        {
            HashCore(buffer, offset, count);
            return HashFinal();
        }

        protected override void HashCore(byte[] buffer, int offset, int count)
        {
            ushort calculated;
            for (int i = offset; i < offset + count; i++)
            {
                // The table index is the low byte of the register XOR the input byte.
                calculated = (byte)(_crc ^ buffer[i]);
                _crc = (ushort)((_crc >> 8) ^ _crc16Table[calculated]);
            }
        }

        protected override byte[] HashFinal()
        {
            byte[] finalHash = new byte[2];

            // Empty input leaves the register at 0, which gives 0xFFFF here, bytes FF FF, and -1
            // from ToInt16.
            ushort finalCRC = (ushort)(_crc ^ ALL_ONES);

            finalHash[0] = (byte)(finalCRC & 0x00FF);
            finalHash[1] = (byte)((finalCRC >> 8) & 0x00FF);

            return finalHash;
        }

        public override void Initialize()
        {
            _crc = CRC_INITIAL_VALUE;
        }

        /// <summary>
        /// BitConverter uses the machine's byte order; on little-endian hosts the short has the
        /// same 16 bits as finalCRC.
        /// </summary>
        private static short ToInt16(byte[] buffer)
        {
            return System.BitConverter.ToInt16(buffer, 0);
        }
    }
}
