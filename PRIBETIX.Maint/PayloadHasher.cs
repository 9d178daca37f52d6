/*
 * Computes a SHA-256 hex hash of a file, normalizing PE images so the hash ignores an appended
 * certificate table and the header fields that describe it. Files shorter than 64 bytes or not
 * starting with MZ are hashed as they are. For PE files, the bytes before the certificate table
 * are copied, the security directory entry is zeroed, and the checksum is rewritten by
 * CalculatePeChecksum before hashing.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PRIBETIX.Maint;

internal static class PayloadHasher
{
    /// <summary>
    /// Returns false on malformed PE headers or any read error; hash then stays empty, while
    /// machine and isPe keep whatever was parsed before the failure.
    /// </summary>
    public static bool TryHash(string path, out string hash, out ushort machine, out bool isPe)
    {
        hash = string.Empty; machine = 0; isPe = false;
        try
        {
            byte[] image = File.ReadAllBytes(path);
            if (image.Length < 64 || image[0] != 'M' || image[1] != 'Z') { hash = Convert.ToHexString(SHA256.HashData(image)); return true; }
            int pe = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(60));
            // The header offset stored at byte 60 must leave room for the signature and the file
            // header, 24 bytes in all.
            if (pe < 0 || pe > image.Length - 24 || BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(pe)) != 0x00004550) return false;
            machine = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 4));
            isPe = true;
            ushort optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 20));
            int optional = pe + 24;
            if (optionalSize < 120 || optional > image.Length - optionalSize) return false;
            ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(optional));
            // The optional header magic selects the 32-bit or 64-bit layout, which moves the
            // directory table and its count. Any other magic fails, and at least five directories
            // are required so the security entry at index 4 exists.
            int dirsOffset = magic == 0x010b ? optional + 96 : magic == 0x020b ? optional + 112 : -1;
            int countOffset = magic == 0x010b ? optional + 92 : magic == 0x020b ? optional + 108 : -1;
            if (dirsOffset < 0 || BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(countOffset)) < 5) return false;
            int checksum = optional + 64;
            int security = dirsOffset + 32;
            uint certOffset = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(security));
            uint certSize = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(security + 4));
            byte[] unsigned;
            if (certOffset == 0 && certSize == 0) unsigned = (byte[])image.Clone();
            else
            {
                ulong end = (ulong)certOffset + certSize;
                // The table must be at least 8 bytes and end exactly at the end of the file,
                // because only a trailing table is removed by truncating at certOffset. An offset
                // inside the headers makes the clears below throw, which returns false.
                if (certSize < 8 || end != (ulong)image.Length || certOffset > int.MaxValue) return false;
                unsigned = new byte[(int)certOffset];
                Buffer.BlockCopy(image, 0, unsigned, 0, unsigned.Length);
            }
            Array.Clear(unsigned, security, 8);
            Array.Clear(unsigned, checksum, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CalculatePeChecksum(unsigned, checksum)), 0, unsigned, checksum, 4);
            hash = Convert.ToHexString(SHA256.HashData(unsigned));
            return true;
        }
        catch { return false; }
    }
    private static uint CalculatePeChecksum(byte[] image, int checksumOffset)
    {
        ulong sum = 0;
        for (int offset = 0; offset < image.Length; offset += 2)
        {
            // Skips the words holding the checksum field, and a trailing odd byte counts as a low
            // byte. For example, bytes 01 02 03 give 0x0201 + 0x0003 = 0x0204, and adding the
            // length 3 gives 0x0207.
            if (offset == checksumOffset || offset == checksumOffset + 2) continue;
            uint word = image[offset];
            if (offset + 1 < image.Length) word |= (uint)image[offset + 1] << 8;
            sum += word;
            sum = (sum & 0xffff) + (sum >> 16);
        }
        sum = (sum & 0xffff) + (sum >> 16);
        return (uint)(sum + (ulong)image.Length);
    }
}
