/*
 * Checks the CRC-16/CCITT helpers against the known checksum of the nine-digit check string. It
 * also checks that a result fed in as the next call's start value continues the same checksum
 * across split input, and it covers the empty and null cases.
 */
using System;
using System.Linq;
using System.Text;
using NUnit.Framework;
using Utilities.CRC;

namespace Utilities.Tests
{
  [TestFixture]
  public class CrcTests
  {
    [Test]
    public void ChecksumOfCheckStringChainsAcrossCalls()
    {
      byte[] bytes = Encoding.ASCII.GetBytes("123456789");
      Assert.That(Crc16Ccitt.ProcessBytes(bytes), Is.EqualTo(0x29B1));
      ushort first = Crc16Ccitt.ProcessBytes(bytes.Take(4));
      // The checksum of the first four bytes seeds the remaining five, and the result equals one
      // call over all nine bytes.
      Assert.That(Crc16Ccitt.ProcessBytes(bytes.Skip(4), first),
                  Is.EqualTo(0x29B1));
      Assert.That(Crc16Ccitt.ProcessByte(bytes[0]),
                  Is.EqualTo(Crc16Ccitt.ProcessBytes(bytes.Take(1))));
    }

    [Test]
    public void EmptyInputGivesSeedAndNullThrows()
    {
      Assert.That(Crc16Ccitt.ProcessBytes(new byte[0]), Is.EqualTo(Crc16Ccitt.Seed));
      // With no bytes, the supplied start value comes back unchanged.
      Assert.That(Crc16Ccitt.ProcessBytes(new byte[0], 0x1234), Is.EqualTo(0x1234));
      Assert.Throws<ArgumentNullException>(() => Crc16Ccitt.ProcessBytes(null));
    }
  }
}
