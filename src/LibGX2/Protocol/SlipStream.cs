/*
 * Wraps another stream with SLIP-style framing. Writes escape the END and ESC bytes, and each
 * Write ends with END, so one Write is one frame. Reads decode a raw chunk into an int buffer in
 * which -2 marks a frame boundary. Read returns the bytes of one frame and skips any leading
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LibGX2
{
	public class SlipStream : Stream
	{
		static int NativeBufferSize = 8192;
		private Stream _ParentStream;
		private const byte END = 0xC0;
		private const byte ESC = 0xdb;
		private const byte ESC_END = 0xdc;
		private const byte ESC_ESC = 0xdd;
		/// <summary>
		/// Holds decoded values, either bytes 0–255 or -2 for END. Decoding never makes data
		/// longer, so a 4096-byte raw chunk always fits.
		/// </summary>
		private int[] ReadBuffer = new int[NativeBufferSize];
		/// <summary>
		/// Starting past the end forces the first ReadByte to fill the buffer.
		/// </summary>
		private int BufIDx = NativeBufferSize;
		private int RealBufferSize = -1;
		private byte[] buf = new byte[NativeBufferSize / 2];

		public SlipStream(Stream s)
		{
			this._ParentStream = s;
		}

		void StuffByte(int value)
		{
			ReadBuffer[RealBufferSize++] = value;
		}

		void FillBuffer()
		{
			try
			{
				int e = this._ParentStream.Read(buf, 0, buf.Length);
				this.RealBufferSize = 0;
				this.BufIDx = 0;
				for (int lp = 0; lp < e; lp++)
				{
					byte c = buf[lp];

					switch (c)
					{
						case END:
							StuffByte(-2);
							break;
						case ESC:
							// An ESC at the end of the chunk takes its partner byte directly from
							// the parent stream.
							int b = (lp + 1 < e) ? buf[lp + 1] : this._ParentStream.ReadByte();
							lp++;
							c = (byte)b;
							switch (c)
							{
								case ESC_ESC:
									StuffByte(ESC);
									break;
								case ESC_END:
									StuffByte(END);
									break;
								default:
									// An unknown escaped byte is kept as it is.
									StuffByte(b);
									break;
							}
							break;
						default:
							StuffByte(buf[lp]);
							break;

					}
				}
			}
			catch (Exception ex)
			{
				// Placing the index past the size makes ReadByte return -1.
				this.BufIDx = this.RealBufferSize + 1;
			}
		}
		byte[] EncodeArray(byte[] input, int offset, int count, bool AddTerminator)
		{
			List<byte> o = new List<byte>();

			for (int lp = 0; lp < count; lp++)
			{
				switch (input[lp + offset])
				{
					case END:
						o.Add(ESC);
						o.Add(ESC_END);
						break;
					case ESC:
						o.Add(ESC);
						o.Add(ESC_ESC);
						break;
					default:
						o.Add(input[lp + offset]);
						break;
				}
			}

			if (AddTerminator)
				o.Add(END);

			return o.ToArray();
		}
		public override void WriteByte(byte value)
		{
			switch (value)
			{
				case END:
					this._ParentStream.WriteByte(ESC);
					this._ParentStream.WriteByte(ESC_END);
					break;
				case ESC:
					this._ParentStream.WriteByte(ESC);
					this._ParentStream.WriteByte(ESC_ESC);
					break;
				default:
					this._ParentStream.WriteByte(value);
					break;
			}
		}

		public override int ReadByte()
		{
			if (this.BufIDx >= RealBufferSize)
				FillBuffer();

			if (this.BufIDx < RealBufferSize)
				return this.ReadBuffer[this.BufIDx++];
			else
				return -1;
		}

		public override bool CanRead { get { return this._ParentStream.CanRead; } }

		public override bool CanSeek { get { return false; } }

		public override bool CanWrite { get { return this._ParentStream.CanWrite; } }

		public override long Length { get { return -1; } }

		public override long Position { get { return this._ParentStream.Position; } set { this._ParentStream.Position = value; } }

		public override void Flush()
		{
			this._ParentStream.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return this._ParentStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			this._ParentStream.SetLength(value);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			for (int lp = 0; lp < count; lp++)
			{
				int value = ReadByte();
				// A boundary after data ends the frame and is consumed, while a boundary at
				// position 0 is skipped by filling that slot again. For example, raw C0 01 DB DC
				// 02 C0 yields 01 C0 02 and returns 3.
				if (value == -1 || (value == -2 && lp > 0))
					return lp;
				if (value == -2)
					lp--;
				else
					buffer[lp + offset] = (byte)value;
			}
			// When count fills first, the rest of the frame stays buffered for the next Read.
			return count;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			byte[] output = EncodeArray(buffer, offset, count, true);
			this._ParentStream.Write(output, 0, output.Length);
		}
	}
}
