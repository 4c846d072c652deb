/*
 * Verifies Ed25519 signatures with plain BigInteger arithmetic modulo the prime 2^255-19. Verify
 * decodes the public key and the signature's R point with Decompress, reads the scalar s, and
 * hashes R, key and message with SHA-512 into h. It then checks that s·G equals R + h·A, using Add
 * for extended-coordinate point addition, Mul for double-and-add and Equal for projective
 * comparison. The static fields depend on each other in declared order: D needs Inv and P, and G
 * needs D and SqrtM1 through RecoverX.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace CydaRo
{
  // RFC 8032 Ed25519 서명 검증.
  internal static class Ed25519
  {
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    /// <summary>
    /// Order of the base point's subgroup; signature scalars must be below it.
    /// </summary>
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// Curve constant -121665/121666 reduced mod P.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inv(121666));
    /// <summary>
    /// A square root of -1 mod P, used when the first square-root candidate in RecoverX misses.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
    private static readonly BigInteger[] G = BasePoint();

    /// <summary>
    /// The C# % keeps the dividend's sign, so negatives are shifted up: -3 % P gives -3, and adding
    /// P yields P-3.
    /// </summary>
    private static BigInteger Mod(BigInteger a) { BigInteger r = a % P; return r.Sign < 0 ? r + P : r; }
    /// <summary>
    /// Inverse by Fermat's little theorem, a^(P-2); Inv(0) yields 0.
    /// </summary>
    private static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

    private static BigInteger[] BasePoint()
    {
      // The base point has y = 4/5 and an even x.
      BigInteger y = Mod(4 * Inv(5));
      BigInteger x = RecoverX(y, 0);
      // Extended coordinates (X, Y, Z, T) with Z = 1 and T = x·y.
      return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
    }

    /// <summary>
    /// Returns MinusOne when no valid x exists; callers test Sign &lt; 0.
    /// </summary>
    private static BigInteger RecoverX(BigInteger y, int sign)
    {
      // Non-canonical encodings of y are rejected.
      if (y >= P) return BigInteger.MinusOne;
      BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
      // x = 0 is valid only with sign bit 0.
      if (x2.IsZero) return sign == 0 ? BigInteger.Zero : BigInteger.MinusOne;
      // Candidate root x2^((P+3)/8); if its square misses, multiplying by sqrt(-1) fixes it, else
      // x2 is not a square.
      BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
      if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
      if (!Mod(x * x - x2).IsZero) return BigInteger.MinusOne;
      // P is odd, so P - x flips parity to match the encoded sign bit.
      if ((int)(x & 1) != sign) x = P - x;
      return x;
    }

    private static BigInteger FromLittleEndian(byte[] src, int offset, int length)
    {
      // BigInteger reads two's complement little-endian, so a last byte such as 0x80 would
      // otherwise give a negative value.
      byte[] buf = new byte[length + 1]; // 음수로 읽히지 않게 0 한 칸
      Array.Copy(src, offset, buf, 0, length);
      return new BigInteger(buf);
    }

    private static BigInteger[] Decompress(byte[] s, int offset)
    {
      byte[] bytes = new byte[32];
      Array.Copy(s, offset, bytes, 0, 32);
      // The top bit of byte 31 holds x's sign; it is cleared before y is read.
      int sign = bytes[31] >> 7;
      bytes[31] &= 0x7F;
      BigInteger y = FromLittleEndian(bytes, 0, 32);
      BigInteger x = RecoverX(y, sign);
      if (x.Sign < 0) return null;
      return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
    }

    /// <summary>
    /// Twisted Edwards (a = -1) addition in extended coordinates; it also works for p == q, which
    /// Mul relies on for doubling.
    /// </summary>
    private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
    {
      BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
      BigInteger B = Mod((p[1] + p[0]) * (q[1] + q[0]));
      BigInteger C = Mod(2 * p[3] * q[3] * D);
      BigInteger E = Mod(2 * p[2] * q[2]);
      BigInteger F = B - A, H = E - C, I = E + C, J = B + A;
      return new BigInteger[] { Mod(F * H), Mod(I * J), Mod(H * I), Mod(F * J) };
    }

    private static BigInteger[] Mul(BigInteger s, BigInteger[] p)
    {
      // Identity point (0, 1, 1, 0); s = 0 returns it unchanged.
      BigInteger[] q = new BigInteger[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
      while (s.Sign > 0)
      {
        if (!s.IsEven) q = Add(q, p);
        p = Add(p, p);
        s >>= 1;
      }
      return q;
    }

    private static bool Equal(BigInteger[] p, BigInteger[] q)
    {
      // Compares affine x and y by cross-multiplying with Z, avoiding inversions.
      BigInteger x = Mod(p[0] * q[2] - q[0] * p[2]);
      BigInteger y = Mod(p[1] * q[2] - q[1] * p[2]);
      return x.IsZero && y.IsZero;
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
      if (publicKey == null || publicKey.Length != 32) return false;
      if (signature == null || signature.Length != 64) return false;
      if (message == null) return false;
      BigInteger[] A = Decompress(publicKey, 0);
      if (A == null) return false;
      BigInteger[] R = Decompress(signature, 0);
      if (R == null) return false;
      BigInteger s = FromLittleEndian(signature, 32, 32);
      // RFC 8032 requires s < L; larger scalars fail.
      if (s >= L) return false;
      byte[] hash;
      using (SHA512 sha = new SHA512CryptoServiceProvider())
      {
        // Hash input order is R, then public key, then message.
        sha.TransformBlock(signature, 0, 32, null, 0);
        sha.TransformBlock(publicKey, 0, 32, null, 0);
        sha.TransformFinalBlock(message, 0, message.Length);
        hash = sha.Hash;
      }
      // The 64-byte digest is read as a little-endian integer and reduced mod L.
      BigInteger h = FromLittleEndian(hash, 0, 64) % L;
      BigInteger[] lhs = Mul(s, G);
      BigInteger[] rhs = Add(R, Mul(h, A));
      return Equal(lhs, rhs);
    }
  }
}
