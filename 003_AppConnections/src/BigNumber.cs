using System;
using System.Globalization;
using System.Numerics;

namespace App.Connections {
  /// <summary>Non-negative big integers for the Diffie-Hellman exchange.</summary>
  internal class BigNumber {
    internal BigInteger Value;

    internal BigNumber(BigInteger value) { Value = value; }
    /// <summary>A positive number from big-endian magnitude bytes.</summary>
    public BigNumber(byte[] magnitude) : this(1, magnitude) {}
    public BigNumber(int sign, byte[] magnitude) {
      byte[] littleEndian = new byte[magnitude.Length + 1];
      for (int i = 0; i < magnitude.Length; i++) littleEndian[i] = magnitude[magnitude.Length - 1 - i];
      Value = sign < 0 ? -new BigInteger(littleEndian) : new BigInteger(littleEndian);
    }
    public BigNumber(string text, int radix) {
      Value = radix == 16 ? BigInteger.Parse("0" + text, NumberStyles.HexNumber) : BigInteger.Parse(text);
    }

    /// <summary>this ^ exponent mod modulus.</summary>
    public BigNumber ModPow(BigNumber exponent, BigNumber modulus) { return new BigNumber(BigInteger.ModPow(Value, exponent.Value, modulus.Value)); }

    /// <summary>The bit length.</summary>
    public int GetBitLength() {
      byte[] bytes = ToByteArray();
      int i = 0;
      while (i < bytes.Length && bytes[i] == 0) i++;
      if (i == bytes.Length) return 0;
      int bits = (bytes.Length - i - 1) * 8, top = bytes[i];
      while (top != 0) { bits++; top >>= 1; }
      return bits;
    }

    /// <summary>The mpint form: big-endian two's complement, no needless leading byte, zero empty.</summary>
    public byte[] ToByteArray() {
      if (Value.IsZero) return new byte[0];
      byte[] bytes = Value.ToByteArray();
      Array.Reverse(bytes);
      return bytes;
    }
  }
}
