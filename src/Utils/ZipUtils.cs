/*
 * Compresses and decompresses whole byte arrays in memory with SharpZipLib deflate and gzip
 * streams. Deflate and GZip write the input through a compressing stream over a MemoryStream, then
 * close it before copying out the bytes. Inflate and GUnzip read the decompressing stream in
 * chunks of at most 2048 bytes until Read returns zero.
 */
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Adobe.Flash.Container.Utils
{
	/// <summary>
	/// Provide deflate and gzip compression/decompression for byte arrays
	/// </summary>
	internal class ZipUtils
	{
		public static byte[] Deflate(byte[] byteInput)
		{
			MemoryStream ms = new MemoryStream();
			DeflaterOutputStream outStream = new DeflaterOutputStream(ms);
			
			outStream.Write(byteInput, 0, byteInput.Length);
			outStream.Flush();
			// Closing writes the remaining compressed data and trailer, so ms holds the complete
			// output only after this call.
			outStream.Close();

			return ms.ToArray();
		}

		public static byte[] Inflate(byte[] byteInput)
		{
			Stream tempStream = null;
			tempStream = new InflaterInputStream( new MemoryStream(byteInput));
            System.IO.MemoryStream baseStream = new System.IO.MemoryStream();
            
            int readSize = 2048;
            byte[] readData = new byte[2048];

            while(true)
            {
                // A read of zero or less means the compressed data is exhausted and ends the loop.
                readSize = tempStream.Read(readData, 0, readSize);
                if (readSize <= 0)
                {
                    break;
                }
                // Only the bytes actually read in this pass are copied.
                baseStream.Write(readData, 0, readSize);
            }
            baseStream.Seek(0, System.IO.SeekOrigin.Begin);
			return baseStream.ToArray();
		}

		public static byte[] GZip(byte[] byteInput)
		{
			MemoryStream ms = new MemoryStream();
			GZipOutputStream outStream = new GZipOutputStream(ms);

			outStream.Write(byteInput, 0, byteInput.Length);
			outStream.Flush();
			outStream.Close();

			return ms.ToArray();
		}

		public static byte[] GUnzip(byte[] byteInput)
		{
			Stream tempStream = null;
			tempStream=new GZipInputStream( new MemoryStream(byteInput));
            System.IO.MemoryStream baseStream = new System.IO.MemoryStream();
            
            int readSize = 2048;
            byte[] readData = new byte[2048];

            while(true)
            {
                readSize = tempStream.Read(readData, 0, readSize);
                if (readSize <= 0)
                {
                    break;
                }
                baseStream.Write(readData, 0, readSize);
            }
            baseStream.Seek(0, System.IO.SeekOrigin.Begin);
			return baseStream.ToArray();
		}
	}
}
