/*
 * Checks Ed25519 signatures with BigInteger arithmetic modulo 2^255−19, using points on a twisted
 * Edwards curve in affine coordinates. Verify decodes the public key and R from their compressed
 * form with XRecover, then hashes R, the key and the message with SHA-512. It then compares [S]B
 * with R + [h]A, computed through PointMul and PointAdd. Bad input and thrown exceptions both
 * produce false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace CarePulse
{
    /// <summary>
    /// Pure managed C# implementation of Ed25519 signature verification.
    /// </summary>
    public static class Ed25519Verifier
    {
        private static readonly BigInteger Q = BigInteger.Pow(2, 255) - 19;
        /// <summary>
        /// L is the order of the base point's subgroup. S must be below it, and the hash is reduced
        /// modulo it.
        /// </summary>
        private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger D = Mod(-121665 * ModInverse(121666, Q), Q);
        private static readonly BigInteger I = BigInteger.ModPow(2, (Q - 1) / 4, Q);
        private static readonly BigInteger By = Mod(4 * ModInverse(5, Q), Q);
        private static readonly BigInteger Bx = XRecover(By);

        private static BigInteger Mod(BigInteger a, BigInteger m)
        {
            BigInteger res = a % m;
            return res < 0 ? res + m : res;
        }

        private static BigInteger ModInverse(BigInteger a, BigInteger m)
        {
            // Computes the inverse by Fermat's little theorem, a^(m−2) mod m, which is valid
            // because m is prime wherever this is called.
            return BigInteger.ModPow(Mod(a, m), m - 2, m);
        }

        private static BigInteger XRecover(BigInteger y)
        {
            BigInteger xx = Mod((y * y - 1) * ModInverse(D * y * y + 1, Q), Q);
            BigInteger x = BigInteger.ModPow(xx, (Q + 3) / 8, Q);
            if (Mod(x * x - xx, Q) != 0)
            {
                x = Mod(x * I, Q);
            }
            if (x % 2 != 0)
            {
                x = Q - x;
            }
            return x;
        }

        public struct Point
        {
            public BigInteger X;
            public BigInteger Y;

            public Point(BigInteger x, BigInteger y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Uses the twisted Edwards addition law with a = −1, which also doubles a point when both
        /// arguments are equal. (0,1) is the neutral element.
        /// </summary>
        public static Point PointAdd(Point p1, Point p2)
        {
            BigInteger _x1 = p1.X, _y1 = p1.Y;
            BigInteger _x2 = p2.X, _y2 = p2.Y;

            BigInteger denom = Mod(D * _x1 * _x2 * _y1 * _y2, Q);
            BigInteger x3 = Mod((_x1 * _y2 + _y1 * _x2) * ModInverse(1 + denom, Q), Q);
            BigInteger y3 = Mod((_y1 * _y2 + _x1 * _x2) * ModInverse(1 - denom, Q), Q);
            return new Point(x3, y3);
        }

        /// <summary>
        /// Double-and-add from the lowest bit. For k = 5 (binary 101) it adds p, doubles to 2p,
        /// skips the zero bit, doubles to 4p and adds, giving 5p. k is a local copy, so shifting it
        /// leaves the caller's value alone.
        /// </summary>
        public static Point PointMul(Point p, BigInteger k)
        {
            Point Q0 = new Point(0, 1);
            Point currentP = p;
            while (k > 0)
            {
                if ((k & 1) == 1)
                {
                    Q0 = PointAdd(Q0, currentP);
                }
                currentP = PointAdd(currentP, currentP);
                k >>= 1;
            }
            return Q0;
        }

        public static bool Verify(byte[] publicKeyBytes, byte[] messageBytes, byte[] signatureBytes)
        {
            if (publicKeyBytes == null || signatureBytes == null || messageBytes == null) return false;
            if (publicKeyBytes.Length != 32 || signatureBytes.Length != 64) return false;

            try
            {
                // Parse public key A
                byte[] pubCopy = (byte[])publicKeyBytes.Clone();
                // The top bit of byte 31 holds the sign of x. It is cleared before the remaining
                // 255 bits are read as the little-endian y coordinate.
                int pubSign = (pubCopy[31] >> 7) & 1;
                pubCopy[31] &= 127;
                byte[] pubBytes = new byte[33];
                Array.Copy(pubCopy, pubBytes, 32);
                // Append 0x00 byte to make it positive in BigInteger parsing
                BigInteger Ay = new BigInteger(pubBytes);
                
                BigInteger Ax = XRecover(Ay);
                if ((Ax % 2 != 0 ? 1 : 0) != pubSign)
                {
                    Ax = Q - Ax;
                }
                Point A = new Point(Ax, Ay);

                // Parse signature R and s
                byte[] sigCopy = new byte[32];
                // R is the first 32 signature bytes and is decoded the same way as the public key.
                Array.Copy(signatureBytes, 0, sigCopy, 0, 32);
                int rSign = (sigCopy[31] >> 7) & 1;
                sigCopy[31] &= 127;
                byte[] rBytes = new byte[33];
                Array.Copy(sigCopy, rBytes, 32);
                BigInteger Ry = new BigInteger(rBytes);

                BigInteger Rx = XRecover(Ry);
                if ((Rx % 2 != 0 ? 1 : 0) != rSign)
                {
                    Rx = Q - Rx;
                }
                Point R = new Point(Rx, Ry);

                byte[] sBytesRaw = new byte[32];
                Array.Copy(signatureBytes, 32, sBytesRaw, 0, 32);
                byte[] sBytes = new byte[33];
                Array.Copy(sBytesRaw, sBytes, 32);
                BigInteger S = new BigInteger(sBytes);

                // S is the last 32 bytes, read as an unsigned little-endian integer. Any value at
                // or above L is refused before any point arithmetic.
                if (S >= L || S < 0)
                {
                    return false;
                }

                // Verify cofactorless relation: [s]B == R + [h]A
                byte[] hashInput = new byte[64 + messageBytes.Length];
                // The hash input is R, then the encoded public key, then the message, in the order
                // the Ed25519 standard defines.
                Array.Copy(signatureBytes, 0, hashInput, 0, 32);
                Array.Copy(publicKeyBytes, 0, hashInput, 32, 32);
                Array.Copy(messageBytes, 0, hashInput, 64, messageBytes.Length);

                byte[] hramBytes;
                using (SHA512 sha512 = SHA512.Create())
                {
                    hramBytes = sha512.ComputeHash(hashInput);
                }

                // The 64-byte digest is read as a little-endian integer, padded with a zero byte
                // so it stays positive, then reduced mod L to give h.
                byte[] hramLittleEndian = new byte[65];
                Array.Copy(hramBytes, hramLittleEndian, 64);
                BigInteger h = Mod(new BigInteger(hramLittleEndian), L);

                Point base_point = new Point(Bx, By);
                Point sB = PointMul(base_point, S);
                Point scalarMulPart = PointMul(A, h);
                Point rPluskA = PointAdd(R, scalarMulPart);

                return sB.X == rPluskA.X && sB.Y == rPluskA.Y;
            }
            catch
            {
                return false;
            }
        }
    }
}
