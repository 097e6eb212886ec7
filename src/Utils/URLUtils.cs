/*
 * Decodes URL-encoded text. '+' becomes a space, %XX escapes become bytes decoded as UTF-8, and
 * %uXXXX escapes become one UTF-16 character. UrlDecoder holds pending bytes and turns them into
 * characters whenever a character is added or the result is read, so a multibyte sequence split
 * over several %XX escapes decodes as one character.
 */
namespace Adobe.Flash.Container.Utils {
	using System.Text;

	public class URLUtils {
		protected class UrlDecoder
		{
			private int bufferSize;

			// Accumulate characters in a special array
			private int numChars;
			private char[] charBuffer;

			// Accumulate bytes for decoding into characters in a special array
			private int numBytes;
			private byte[] byteBuffer;

			// Encoding to use for conversion of buffer to string
			private Encoding encoding;

			/// <summary>
			/// Both buffers are sized to the input length. Each input character adds at most one
			/// byte or one character.
			/// </summary>
			internal UrlDecoder(int bufferSize, Encoding encoding)
			{
				this.bufferSize = bufferSize;
				this.encoding = encoding;
			
				charBuffer = new char[bufferSize];
			}
		    
			// Decode the accumulated bytes into the character buffer
			private void FlushBytes()
			{
				if (numBytes > 0)
				{
					numChars += encoding.GetChars(byteBuffer, 0, numBytes, charBuffer, numChars);
					numBytes = 0;
				}
			}

			internal void AddChar(char ch)
			{
				FlushBytes();
				charBuffer[numChars++] = ch;
			}
		    
			// Add a byte to the buffer
			internal void AddByte(byte b)
			{
				if (byteBuffer == null)
					byteBuffer = new byte[bufferSize];
				byteBuffer[numBytes++] = b;
			}

			internal string GetString()
			{
				FlushBytes();
				if (numChars > 0)
					return new string(charBuffer, 0, numChars);
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns -1 for any non-hex character, which callers treat as "not an escape".
		/// </summary>
		protected static int HexToInt(char h)
		{
			if (h >= '0' && h <= '9')
				return h - '0';
			if (h >= 'a' && h <= 'f')
				return h - 'a' + 10;
			if (h >= 'A' && h <= 'F')
				return h - 'A' + 10;
			return -1;
		}

		public static string UrlDecode(string s)
		{
			int total = s.Length;
			UrlDecoder helper = new UrlDecoder(total, Encoding.UTF8);

			for (int i = 0; i != total; ++i)
			{
				char ch = s[i];

				if (ch == '+')
				{
					ch = ' ';
				}
				else if (ch == '%' && i < total - 2)
				{
					// Unicode escape?
		
					if (s[i + 1] == 'u' && i < total - 5)
					{
						// The %uXXXX form needs five characters after '%'. For example, "%u0041"
						// gives 0x0041, 'A', and skips the five characters.
						int h1 = HexToInt(s[i + 2]);
						int h2 = HexToInt(s[i + 3]);
						int h3 = HexToInt(s[i + 4]);
						int h4 = HexToInt(s[i + 5]);

						if (h1 >= 0 && h2 >= 0 && h3 >= 0 && h4 >= 0)
						{
							ch = (char)((h1 << 12) | (h2 << 8) | (h3 << 4) | h4);
							i+=5;
							helper.AddChar(ch);
							continue;
						}
					}
					else
					{
						// For example, "%C3%A9" queues bytes 0xC3 and 0xA9, which are decoded
						// together as 'é'. A '%' without valid hex after it falls through and is
						// kept as a literal character.
						int h1 = HexToInt(s[i + 1]);
						int h2 = HexToInt(s[i + 2]);

						if (h1 >= 0 && h2 >= 0)
						{
							// Two hex digits
							i+= 2;
							helper.AddByte((byte)((h1 << 4) | h2));
							continue;
						}
					}
				}
				
				// Characters below 0x80 go into the byte buffer too, so they keep their order with
				// pending escaped bytes. Other characters flush the bytes first and are added
				// directly.
				if((ch & 0xff80) == 0) {
					helper.AddByte((byte)ch);
				} else {
					helper.AddChar(ch);
				}
			}

			return helper.GetString();
		}
	}
}
