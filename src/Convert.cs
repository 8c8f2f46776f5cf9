using System;
using System.Runtime.InteropServices;

/// <summary>
/// The steps of ConvertFile: read the old file, prepare the scans and the image, delay and sum,
/// write the new file.
/// </summary>
static unsafe partial class Module1
{
	/// <summary>
	/// Old layout: the channel count as four little-endian bytes, then for every receiver and
	/// transmitter 2048 big-endian 16-bit samples. A file that ends early gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool auj(CSaft* saft, sbyte* szPath)
	{
		var mode = stackalloc sbyte[] { 114, 98, 0 };
		var file = fopen(szPath, mode);
		if (file == null)
		{
			return false;
		}

		var header = stackalloc byte[4];
		if (fread(header, 1, 4, file) != 4)
		{
			fclose(file);
			return false;
		}

		var channels = (int)Decipher_4Byte_to_UInt(header);
		*(int*)((nint)saft + 8) = channels;
		*(int*)((nint)saft + 12) = channels;
		*(int*)((nint)saft + 16) = channels;
		*(int**)saft = (int*)NewArray((uint)(channels * channels * 2048 * 4));
		var buffer = stackalloc short[2048];
		for (var rec = 0; rec < channels; rec++)
		{
			for (var trans = 0; trans < channels; trans++)
			{
				if (fread(buffer, 2, 2048, file) != 2048)
				{
					fclose(file);
					DeleteArray(*(int**)saft);
					return false;
				}

				SwapByteOrder(saft, buffer, buffer, 2048);
				StoreAScan(saft, buffer, rec, trans);
			}
		}

		fclose(file);
		return true;
	}

	internal static int* att(CSaft* saft, int iChannels, int iCurrentRec, int iCurrentTrans)
	{
		return *(int**)saft + (iCurrentRec * iChannels + iCurrentTrans) * 2048;
	}

	internal static void aue(CSaft* saft)
	{
		var channels = *(int*)((nint)saft + 8);
		for (var rec = 0; rec < channels; rec++)
		{
			for (var trans = 0; trans < channels; trans++)
			{
				RemoveDcOffset(saft, att(saft, channels, rec, trans));
			}
		}
	}

	/// <summary>
	/// The image has 256 rows of one int per channel.
	/// </summary>
	internal static void atc(CSaft* saft)
	{
		BuildDistanceTable(saft);
		*(int*)((nint)saft + 262204) = 0;
		*(int*)((nint)saft + 262208) = 0;
		var count = 256 * *(int*)((nint)saft + 8);
		var image = (int*)NewArray((uint)(count * 4));
		for (var i = 0; i < count; i++)
		{
			image[i] = 0;
		}

		*(int**)((nint)saft + 24) = image;
	}

	internal static void atk(CSaft* saft)
	{
		ProcessAllScans(saft);
	}

	/// <summary>
	/// Delay and sum: channel c stands above column c, so the echo of depth z reaches pair (r, t)
	/// after the distance from r down to (c, z) and back up to t.
	/// </summary>
	internal static void ato(CSaft* saft, int iFirstRec, int iEndRec, int iFirstTrans, int iEndTrans)
	{
		var channels = *(int*)((nint)saft + 8);
		var image = *(int**)((nint)saft + 24);
		var table = (int*)((nint)saft + 44);
		for (var rec = iFirstRec; rec < iEndRec; rec++)
		{
			for (var trans = iFirstTrans; trans < iEndTrans; trans++)
			{
				var scan = att(saft, channels, rec, trans);
				for (var row = 0; row < 256; row++)
				{
					for (var column = 0; column < channels; column++)
					{
						image[row * channels + column] += scan[table[row * 256 + Math.Abs(column - rec)] + table[row * 256 + Math.Abs(column - trans)]];
					}
				}
			}
		}
	}

	/// <summary>
	/// Scales the magnitudes so that the largest becomes 255; an all-zero image stays zero.
	/// </summary>
	internal static void atq(CSaft* saft)
	{
		var count = 256 * *(int*)((nint)saft + 8);
		var image = *(int**)((nint)saft + 24);
		var maximum = 0L;
		for (var i = 0; i < count; i++)
		{
			maximum = Math.Max(maximum, Math.Abs((long)image[i]));
		}

		if (maximum != 0)
		{
			for (var i = 0; i < count; i++)
			{
				image[i] = (int)(Math.Abs((long)image[i]) * 255 / maximum);
			}
		}
	}

	/// <summary>
	/// New layout: the width (the channel count) and the height (256) as four little-endian bytes
	/// each, then one byte a pixel, row by row. Releases the samples and the image.
	/// </summary>
	internal static void auk(CSaft* saft, sbyte* szPath)
	{
		var channels = *(int*)((nint)saft + 8);
		var image = *(int**)((nint)saft + 24);
		var mode = stackalloc sbyte[] { 119, 98, 0 };
		var file = fopen(szPath, mode);
		if (file != null)
		{
			var header = stackalloc byte[8];
			Cipher_UInt_to_4Byte((uint)channels, header);
			Cipher_UInt_to_4Byte(256, header + 4);
			fwrite(header, 1, 8, file);
			for (var i = 0; i < 256 * channels; i++)
			{
				var pixel = (byte)image[i];
				fwrite(&pixel, 1, 1, file);
			}

			fclose(file);
		}

		DeleteArray(*(int**)saft);
		DeleteArray(image);
	}
}
