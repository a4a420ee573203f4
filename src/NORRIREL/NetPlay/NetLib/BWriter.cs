/*
 * Packs and unpacks values at arbitrary bit positions in byte arrays, where bit offset n means bit
 * n%8 of byte n/8, counted from the least significant bit. When the offset is not on a byte
 * boundary, a value straddles two array bytes. Unaligned ReadBytes and WriteBytes therefore touch
 * one byte past the last whole byte. The multi-byte writers emit the lowest byte first through
 * NetworkBase.BitWriter.WriteByte and return the bit offset just past the field.
 */
namespace NORRIREL.NetPlay.NetLib
{
	internal class BWriter
	{
		/// <summary>
		/// Reads up to 8 bits starting at readBitOffset. Example: offset 13 with 6 bits takes byte
		/// 1 shifted right 5, giving 3 bits. bitsInNextByte is then 3, so the low 3 bits of byte 2
		/// are shifted left 3 and ORed in.
		/// </summary>
		public byte ReadByte(byte[] fromBuffer, int numberOfBits, int readBitOffset)
		{
			int byteOffset = readBitOffset >> 3;
			int bitOffset = readBitOffset % 8;
			if (bitOffset == 0 && numberOfBits == 8)
			{
				return fromBuffer[byteOffset];
			}
			byte result = (byte)(fromBuffer[byteOffset] >> bitOffset);
			int bitsInNextByte = numberOfBits - (8 - bitOffset);
			if (bitsInNextByte < 1)
			{
				// Subtraction binds tighter than the shift, so this keeps only the low
				// numberOfBits bits.
				result &= (byte)(255 >> 8 - numberOfBits);
				return result;
			}
			byte nextByte = fromBuffer[byteOffset + 1];
			nextByte &= (byte)(255 >> 8 - bitsInNextByte);
			result |= (byte)(nextByte << numberOfBits - bitsInNextByte);
			return result;
		}

		public void ReadBytes(byte[] fromBuffer, int numberOfBytes, int readBitOffset, byte[] destination, int destinationByteOffset)
		{
			int bitOffset = readBitOffset % 8;
			int byteOffset = readBitOffset >> 3;
			if (bitOffset == 0)
			{
				for (int i = 0; i < numberOfBytes; i++)
				{
					destination[destinationByteOffset++] = fromBuffer[byteOffset++];
				}
				return;
			}
			// mask keeps the low bitOffset bits of the next byte, which become the top of each
			// output byte. With bitOffset 3, each output byte takes 5 bits from byte k and 3 from
			// byte k+1.
			int shift = 8 - bitOffset;
			int mask = 255 >> shift;
			for (int j = 0; j < numberOfBytes; j++)
			{
				int value = fromBuffer[byteOffset] >> bitOffset;
				byteOffset++;
				int high = fromBuffer[byteOffset] & mask;
				value |= high << shift;
				destination[destinationByteOffset++] = (byte)value;
			}
		}

		public void WriteByte(byte source, int numberOfBits, byte[] destination, int destBitOffset)
		{
			uint value = source & uint.MaxValue >> 8 - numberOfBits;
			int byteOffset = destBitOffset >> 3;
			int bitOffset = destBitOffset % 8;
			// An aligned write replaces the whole destination byte.
			if (bitOffset == 0)
			{
				destination[byteOffset] = (byte)value;
				return;
			}
			// Keeps the low bitOffset bits already in the byte and ORs the value in above them.
			destination[byteOffset] &= (byte)(255 >> 8 - bitOffset);
			destination[byteOffset] = (byte)(destination[byteOffset] | (byte)(value << bitOffset));
			// Bits that pass bit 7 go into the next byte, shifted down by 8 minus bitOffset.
			if (bitOffset + numberOfBits > 8)
			{
				destination[byteOffset + 1] &= (byte)(255 << bitOffset);
				destination[byteOffset + 1] = (byte)(destination[byteOffset + 1] | (byte)(value >> 8 - bitOffset));
			}
		}

		/// <summary>
		/// Writes the low numberOfBits of source in 8-bit chunks, lowest first. For example, 20
		/// bits at offset 5 write 8 bits at 5, 8 at 13 and 4 at 21, and return 25.
		/// </summary>
		public int WriteUInt32(uint source, int numberOfBits, byte[] destination, int destBitOffset)
		{
			int result = destBitOffset + numberOfBits;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)source, numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)source, 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 8), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 8), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 16), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 16), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			NetworkBase.BitWriter.WriteByte((byte)(source >> 24), numberOfBits, destination, destBitOffset);
			return result;
		}

		/// <summary>
		/// Same chunking for up to 64 bits. The result is computed up front, so every exit returns
		/// the first destBitOffset plus numberOfBits.
		/// </summary>
		public int WriteUInt64(ulong source, int numberOfBits, byte[] destination, int destBitOffset)
		{
			int result = destBitOffset + numberOfBits;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)source, numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)source, 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 8), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 8), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 16), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 16), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 24), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 24), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 32), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 32), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 40), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 40), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 48), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 48), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			if (numberOfBits <= 8)
			{
				NetworkBase.BitWriter.WriteByte((byte)(source >> 56), numberOfBits, destination, destBitOffset);
				return result;
			}
			NetworkBase.BitWriter.WriteByte((byte)(source >> 56), 8, destination, destBitOffset);
			destBitOffset += 8;
			numberOfBits -= 8;
			return result;
		}

		/// <summary>
		/// When unaligned, each source byte is split in two. Its low 8 minus bitOffset bits fill
		/// the top of the current byte, and its high bitOffset bits fill the bottom of the next.
		/// The other bits of each destination byte are kept.
		/// </summary>
		public void WriteBytes(byte[] source, int sourceByteOffset, int numberOfBytes, byte[] destination, int destBitOffset)
		{
			int byteOffset = destBitOffset >> 3;
			int bitOffset = destBitOffset % 8;
			if (bitOffset == 0)
			{
				for (int i = 0; i < numberOfBytes; i++)
				{
					destination[byteOffset++] = source[sourceByteOffset + i];
				}
				return;
			}
			int shift = 8 - bitOffset;
			for (int j = 0; j < numberOfBytes; j++)
			{
				byte value = source[sourceByteOffset + j];
				destination[byteOffset] &= (byte)(255 >> shift);
				destination[byteOffset] = (byte)(destination[byteOffset] | (byte)(value << bitOffset));
				byteOffset++;
				destination[byteOffset] &= (byte)(255 << bitOffset);
				destination[byteOffset] = (byte)(destination[byteOffset] | (byte)(value >> shift));
			}
		}
	}
}
