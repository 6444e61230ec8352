using System.Security.Cryptography;

/// <summary>
/// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) as a HashAlgorithm. The hash is the
/// four bytes of the checksum, most significant first, so its hex string reads as the usual
/// CRC value.
/// </summary>
public class Crc32 : HashAlgorithm
{
	private static uint[] maTable;
	private uint mnCrc;

	public Crc32()
	{
		HashSizeValue = 32;
		if (maTable == null)
		{
			uint[] table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint entry = i;
				for (int bit = 0; bit < 8; bit++)
					entry = (entry & 1) != 0 ? (entry >> 1) ^ 0xEDB88320u : entry >> 1;
				table[i] = entry;
			}
			maTable = table;
		}
		Initialize();
	}

	public override void Initialize()
	{
		mnCrc = 0xFFFFFFFFu;
	}

	protected override void HashCore(byte[] array, int ibStart, int cbSize)
	{
		uint crc = mnCrc;
		for (int i = ibStart; i < ibStart + cbSize; i++)
			crc = (crc >> 8) ^ maTable[(crc ^ array[i]) & 0xFF];
		mnCrc = crc;
	}

	protected override byte[] HashFinal()
	{
		uint crc = ~mnCrc;
		return new byte[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
	}
}
