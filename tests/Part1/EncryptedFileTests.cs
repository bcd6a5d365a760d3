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
        new Random(1).NextBytes(salt);
        new Random(2).NextBytes(verifier);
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
        w.Write((ushort)3); w.Write((ushort)2); w.Write(0x24);
        w.Write(32 + csp.Length); w.Write(0x24); w.Write(0); w.Write(0x660E); w.Write(0x8004); w.Write(128); w.Write(0x18); w.Write(0); w.Write(0); w.Write(csp);
        w.Write(16); w.Write(salt); w.Write(Aes(key, verifier)); w.Write(20);
        byte[] hash = new byte[32];
        Array.Copy(sha.ComputeHash(verifier), hash, 20);
        w.Write(Aes(key, hash));

        byte[] data = Concat(BitConverter.GetBytes((long)package.Length), Aes(key, package));
        return CompoundFile(info.ToArray(), data);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        byte[] r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0);
        b.CopyTo(r, a.Length);
        return r;
    }

    /// <summary>Sector 0 FAT, 1 directory, 2 mini FAT, then the mini stream with both streams in it.</summary>
    private static byte[] CompoundFile(byte[] info, byte[] package)
    {
        int infoMini = (info.Length + 63) / 64, packageMini = (package.Length + 63) / 64;
        int miniSectors = ((infoMini + packageMini) * 64 + 511) / 512;
        Assert.True(package.Length < 4096 && infoMini + packageMini <= 128);
        byte[] file = new byte[512 * (4 + miniSectors)];
        BinaryWriter w = new BinaryWriter(new MemoryStream(file));
        w.Write(0xE11AB1A1E011CFD0UL); w.Write(new byte[16]); w.Write((ushort)0x3E); w.Write((ushort)3); w.Write((ushort)0xFFFE); w.Write((ushort)9); w.Write((ushort)6);
        w.Write(new byte[6]); w.Write(0); w.Write(1); w.Write(1); w.Write(0); w.Write(4096); w.Write(2); w.Write(1); w.Write(-2); w.Write(0); w.Write(0);
        for (int i = 1; i < 109; i++) w.Write(-1);
        w.Write(-3); w.Write(-2); w.Write(-2);
        for (int i = 0; i < 128 - 3; i++) w.Write(i < miniSectors ? (i == miniSectors - 1 ? -2 : 4 + i) : -1);
        Entry(w, "Root Entry", 5, -1, 1, 3, miniSectors * 512);
        Entry(w, "EncryptionInfo", 2, 2, -1, 0, info.Length);
        Entry(w, "EncryptedPackage", 2, -1, -1, infoMini, package.Length);
        Entry(w, "", 0, -1, -1, 0, 0);
        for (int i = 0; i < 128; i++) w.Write(i < infoMini + packageMini ? (i == infoMini - 1 || i == infoMini + packageMini - 1 ? -2 : i + 1) : -1);
        w.Write(info); w.Write(new byte[infoMini * 64 - info.Length]); w.Write(package);
        return file;
    }

    private static void Entry(BinaryWriter w, string name, byte type, int right, int child, int start, int size)
    {
        byte[] n = Encoding.Unicode.GetBytes(name);
        w.Write(n); w.Write(new byte[64 - n.Length]); w.Write((ushort)(name.Length == 0 ? 0 : n.Length + 2)); w.Write(type); w.Write((byte)1);
        w.Write(-1); w.Write(right); w.Write(child); w.Write(new byte[36]); w.Write(start); w.Write(size); w.Write(0);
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
