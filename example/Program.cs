// Example board program: the CRC-16 and CRC-32 of a text, and its XTEA encryption and decryption.
// Usage: dotnet run --project example -- <text>
using System;
using System.Text;
using Microsoft.SPOT;
using RENVABEX.Utilities;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <text>");
            return 2;
        }
        byte[] text = Encoding.UTF8.GetBytes(string.Join(" ", args));
        if (text.Length == 0)
        {
            Console.Error.WriteLine("The text is empty.");
            return 2;
        }

        Debug.Print("CRC-16-CCITT: 0x" + Crc.Crc16(text, 0xFFFF).ToString("X4"));
        Debug.Print("CRC-32:       0x" + Crc.Crc32(text, 0).ToString("X8"));

        // XTEA works on 8-byte blocks: the text is padded with zero bytes.
        byte[] plain = new byte[(text.Length + 7) / 8 * 8];
        Array.Copy(text, plain, text.Length);
        Xtea xtea = new Xtea(Encoding.ASCII.GetBytes("example key 0123"));
        byte[] encrypted = xtea.Encrypt(plain);
        byte[] decrypted = xtea.Decrypt(encrypted);
        Debug.Print("XTEA encrypted: " + BitConverter.ToString(encrypted).Replace("-", ""));
        Debug.Print("XTEA decrypted: " + Encoding.UTF8.GetString(decrypted, 0, text.Length));
        return 0;
    }
}
