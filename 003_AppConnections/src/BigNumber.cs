using System;
using System.Globalization;
using System.Numerics;

namespace App.Connections {
  /// <summary>Non-negative big integers for the Diffie-Hellman exchange.</summary>
  internal class BigNumber {
    internal BigInteger v;

    internal BigNumber(BigInteger value) { v = value; }
    /// <summary>A positive number from big-endian magnitude bytes.</summary>
    public BigNumber(byte[] magnitude) : this(1, magnitude) {}
    public BigNumber(int sign, byte[] magnitude) {
      byte[] le = new byte[magnitude.Length + 1];
      for (int i = 0; i < magnitude.Length; i++) le[i] = magnitude[magnitude.Length - 1 - i];
      v = sign < 0 ? -new BigInteger(le) : new BigInteger(le);
    }
    public BigNumber(string text, int radix) {
      v = radix == 16 ? BigInteger.Parse("0" + text, NumberStyles.HexNumber) : BigInteger.Parse(text);
    }

    /// <summary>this ^ exponent mod modulus.</summary>
    public BigNumber W(BigNumber exponent, BigNumber modulus) { return new BigNumber(BigInteger.ModPow(v, exponent.v, modulus.v)); }

    /// <summary>The bit length.</summary>
    public int b() {
      byte[] m = t();
      int i = 0;
      while (i < m.Length && m[i] == 0) i++;
      if (i == m.Length) return 0;
      int bits = (m.Length - i - 1) * 8, top = m[i];
      while (top != 0) { bits++; top >>= 1; }
      return bits;
    }

    /// <summary>The mpint form: big-endian two's complement, no needless leading byte, zero empty.</summary>
    public byte[] t() {
      if (v.IsZero) return new byte[0];
      byte[] le = v.ToByteArray();
      Array.Reverse(le);
      return le;
    }
  }
}
