// Stand-in for ValviRex.RoyalVNCKit: the RFB pixel formats the client asks for and their conversion
// to 32-bit BGRA, and the VNC password answer (DES of the server's challenge).
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValviRex.RoyalVNCKit;

/// <summary>A true-colour RFB pixel format, little-endian on the wire.</summary>
internal readonly record struct VncPixelFormat(byte BitsPerPixel, byte Depth, ushort RedMax, ushort GreenMax, ushort BlueMax, byte RedShift, byte GreenShift, byte BlueShift)
{
	public int BytesPerPixel => BitsPerPixel / 8;

	public static VncPixelFormat For(ColorDepth colorDepth) => colorDepth switch
	{
		ColorDepth.BitsPerPixel6 => new(8, 6, 3, 3, 3, 4, 2, 0),
		ColorDepth.BitsPerPixel8 => new(8, 8, 7, 7, 3, 0, 3, 6),
		ColorDepth.BitsPerPixel16 => new(16, 16, 31, 63, 31, 11, 5, 0),
		_ => new(32, 24, 255, 255, 255, 16, 8, 0),
	};

	/// <summary>Writes the 16-byte PIXEL_FORMAT structure.</summary>
	public void Write(Span<byte> target)
	{
		target[0] = BitsPerPixel;
		target[1] = Depth;
		target[2] = 0;
		target[3] = 1;
		BinaryPrimitives.WriteUInt16BigEndian(target[4..], RedMax);
		BinaryPrimitives.WriteUInt16BigEndian(target[6..], GreenMax);
		BinaryPrimitives.WriteUInt16BigEndian(target[8..], BlueMax);
		target[10] = RedShift;
		target[11] = GreenShift;
		target[12] = BlueShift;
	}

	/// <summary>Converts wire pixels to B, G, R, A bytes (opaque).</summary>
	public void ToBgra(ReadOnlySpan<byte> source, Span<byte> target)
	{
		int count = target.Length / 4;
		for (int index = 0; index < count; index++)
		{
			uint value = BytesPerPixel switch
			{
				4 => BinaryPrimitives.ReadUInt32LittleEndian(source[(index * 4)..]),
				2 => BinaryPrimitives.ReadUInt16LittleEndian(source[(index * 2)..]),
				_ => source[index],
			};
			Span<byte> pixel = target.Slice(index * 4, 4);
			pixel[0] = Scale(value >> BlueShift, BlueMax);
			pixel[1] = Scale(value >> GreenShift, GreenMax);
			pixel[2] = Scale(value >> RedShift, RedMax);
			pixel[3] = 255;
		}
	}

	private static byte Scale(uint value, ushort max) => (byte)((value & max) * 255 / max);
}

/// <summary>VNC password authentication: the challenge is DES-encrypted with the password as key.</summary>
internal static class VncPasswordAuthentication
{
	/// <summary>
	/// The key is the password's first 8 bytes, zero-padded, each byte with its bits in reverse
	/// order (the protocol's DES key convention, which the DES class does not apply by itself).
	/// </summary>
	public static byte[] EncryptChallenge(string password, byte[] challenge)
	{
		byte[] passwordBytes = Encoding.Latin1.GetBytes(password);
		byte[] key = new byte[8];
		for (int index = 0; index < key.Length && index < passwordBytes.Length; index++)
		{
			key[index] = ReverseBits(passwordBytes[index]);
		}

		using DES des = DES.Create();
		des.Key = key;
		return des.EncryptEcb(challenge, PaddingMode.None);
	}

	private static byte ReverseBits(byte value)
	{
		byte reversed = 0;
		for (int bit = 0; bit < 8; bit++)
		{
			if ((value & (1 << bit)) != 0)
			{
				reversed |= (byte)(0x80 >> bit);
			}
		}

		return reversed;
	}
}
