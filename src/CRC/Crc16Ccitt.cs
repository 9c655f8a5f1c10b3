/*
 * Computes a 16-bit CRC with polynomial 0x1021, mixing each byte into the high byte of the
 * register and shifting bits out most significant first. A running result passed back in as seed
 * continues a checksum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utilities.CRC
{
  public static class Crc16Ccitt
  {
    #region Constants and Fields

    public const ushort Seed = 0xffff;

    #endregion

    #region Public Methods

    public static UInt16 ProcessByte(byte b, UInt16 seed = Seed)
    {
      seed ^= (UInt16)(b << 8);

      for (int i = 0; i < 8; i++)
      {
        // The top bit is set, so the bit shifted out is a 1 and the polynomial is XORed in.
        if (seed >= 0x8000)
        {
          seed = (UInt16)((seed << 1) ^ 0x1021);
        }
        else
        {
          seed <<= 1;
        }
      }

      return seed;
    }

    public static UInt16 ProcessBytes(IEnumerable<byte> bytes, UInt16 seed = Seed)
    {
      if (bytes == null) throw new ArgumentNullException("bytes");
      // Each byte's result becomes the seed for the next byte, so an empty sequence returns seed
      // unchanged.
      return bytes.Aggregate(seed, (crc, b) => ProcessByte(b, crc));
    }

    #endregion
  }
}
