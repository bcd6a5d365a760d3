/*
 * Encrypts a saved xlsx by hand with a key derived from a password and wraps it in a compound file
 * with EncryptionInfo and EncryptedPackage streams. It then opens the file with the right password
 * and with one that differs only in case.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

/// <summary>An xlsx encrypted as Excel does with ECMA-376 standard encryption (AES-128, SHA-1), in an OLE compound file.</summary>
public class EncryptedFileTests
{
    private static byte[] Aes(byte[] key, byte[] data)
    {
        using (Aes aes = System.Security.Cryptography.Aes.Create())
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.Zeros;
            using (ICryptoTransform t = aes.CreateEncryptor(key, new byte[16])) return t.TransformFinalBlock(data, 0, data.Length);
        }
    }

    private static byte[] Encrypt(byte[] package, string password)
    {
        SHA1 sha = SHA1.Create();
        byte[] salt = new byte[16], verifier = new byte[16];
        // Fixed seeds make the salt and verifier the same on every run.
        new Random(1).NextBytes(salt);
        new Random(2).NextBytes(verifier);
        // Key derivation: hash the salt and the UTF-16 password, rehash 50000 times with the
        // counter prefixed, hash again with four zero bytes appended, then hash the result xored
        // into a 64-byte 0x36 block and keep the first 16 bytes as the AES-128 key.
        byte[] h = sha.ComputeHash(Concat(salt, Encoding.Unicode.GetBytes(password)));
        for (int i = 0; i < 50000; i++) h = sha.ComputeHash(Concat(BitConverter.GetBytes(i), h));
        h = sha.ComputeHash(Concat(h, new byte[4]));
        byte[] x = new byte[64];
        for (int i = 0; i < 64; i++) x[i] = (byte)(0x36 ^ (i < h.Length ? h[i] : 0));
        byte[] key = new byte[16];
        Array.Copy(sha.ComputeHash(x), key, 16);

        MemoryStream info = new MemoryStream();
        BinaryWriter w = new BinaryWriter(info);
        byte[] csp = Encoding.Unicode.GetBytes("Microsoft Enhanced RSA and AES Cryptographic Provider\0");
        // EncryptionInfo: version 3.2, flags, the header size and header, then the salt size, the
        // salt, the encrypted verifier, the verifier hash size 20 and that hash, padded with zeros
        // to 32 bytes so it fills two AES blocks.
        w.Write((ushort)3); w.Write((ushort)2); w.Write(0x24);
        w.Write(32 + csp.Length); w.Write(0x24); w.Write(0); w.Write(0x660E); w.Write(0x8004); w.Write(128); w.Write(0x18); w.Write(0); w.Write(0); w.Write(csp);
        w.Write(16); w.Write(salt); w.Write(Aes(key, verifier)); w.Write(20);
        byte[] hash = new byte[32];
        Array.Copy(sha.ComputeHash(verifier), hash, 20);
        w.Write(Aes(key, hash));

        // The package size goes first as 8 bytes, since zero padding makes the encrypted data a
        // whole number of 16-byte blocks.
        byte[] data = Concat(BitConverter.GetBytes((long)package.Length), Aes(key, package));
        return CompoundFileBuilder.Build(new[] { Tuple.Create("EncryptionInfo", info.ToArray()), Tuple.Create("EncryptedPackage", data) });
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        byte[] r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0);
        b.CopyTo(r, a.Length);
        return r;
    }

    [Fact]
    public void OpensAnEncryptedXlsxWithItsPasswordAndRefusesAWrongOne()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "secret");
        MemoryStream plain = new MemoryStream();
        xls.Save(plain, TFileFormats.Xlsx);
        byte[] encrypted = Encrypt(plain.ToArray(), "pass");

        XlsFile back = new XlsFile();
        back.Protection.OpenPassword = "pass";
        back.Open(new MemoryStream(encrypted));
        Assert.Equal("secret", back.GetCellValue(1, 1));

        XlsFile wrong = new XlsFile();
        wrong.Protection.OpenPassword = "Pass";
        FlexCelException e = Assert.Throws<FlexCelException>(() => wrong.Open(new MemoryStream(encrypted)));
        Assert.Equal("Invalid password", e.Message);
    }
}
