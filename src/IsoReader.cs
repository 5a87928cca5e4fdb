using System;
using System.IO;

/*
 *   iso file viewing utility
 */
namespace viewer
{
	class IsoReader : IDisposable
	{
		public enum IsoMode
		{
			Mode2048 = 2048,
			Mode2352 = 2352
		};

		public struct CCFileInfo
		{
			public long Index;
			public long Sector;
			public long Length;
			public long FileId;
		}

		private long length;
		private Stream baseStream;
		private IsoMode mode;
		private CCFileInfo[] ccfiles;

		private IsoReader()
		{
		}

		/// <summary>
		/// Builds the CC table of contents
		/// </summary>
		/// <param name="ss">Starting sector of the table of contents</param>
		public void BuildCCToc(int ss)
		{
			SeekSector(ss);

			// The low 23 bits give the sector where the table ends; it spans sectors ss up to that
			// one, exclusive.
			int numsectors = ReadInt32() & 0x7FFFFF;

			/* the table of contents must lie within the image */
			long tocLength = 2048L * ((long)numsectors - ss);
			// Guarantees a positive length within the image that fits a byte array.
			if (numsectors <= ss || numsectors > Length / 2048 || tocLength > int.MaxValue)
				throw new InvalidDataException("Invalid CC table of contents size");

			byte[] toc = new byte[(int)tocLength];
			SeekSector(ss);
			Read(toc, 0, toc.Length);

			// Each entry takes 4 bytes, and the last one is dropped because each entry also reads
			// the next entry's sector to get its length.
			this.ccfiles = new CCFileInfo[(toc.Length / 4) - 1];

			long fileid = 0;
			for (int n = 0; n < this.ccfiles.Length; n++)
			{
				if ((toc[(n * 4) + 2] & 0x80) == 0)
				{
					long nextsector = ((toc[(n * 4) + 6] & 0x7F) << 16) | (toc[(n * 4) + 5] << 8) | toc[(n * 4) + 4];

					this.ccfiles[n].Sector = ((toc[(n * 4) + 2] & 0x7F) << 16) | (toc[(n * 4) + 1] << 8) | toc[(n * 4)];
					// Byte 3 counts 8-byte units unused in the last sector; sectors 100 to 103
					// with byte 3 = 16 give 3*2048 - 128 = 6016.
					this.ccfiles[n].Length = ((nextsector - this.ccfiles[n].Sector) * 2048) - (toc[(n * 4) + 3] * 8);

					// Only entries with data get consecutive file ids; the rest get -1.
					if (this.ccfiles[n].Sector > 0 && this.ccfiles[n].Length > 0)
						this.ccfiles[n].FileId = fileid++;
					else
						this.ccfiles[n].FileId = -1;
				}
				else
				{
					this.ccfiles[n].Sector = ((toc[(n * 4) + 2] & 0x7F) << 16) | (toc[(n * 4) + 1] << 8) | toc[(n * 4)];
					this.ccfiles[n].FileId = -1;
				}

				this.ccfiles[n].Index = n;

				// A zero sector ends the table; later entries keep their zero defaults.
				if (this.ccfiles[n].Sector == 0)
					break;
			}

			/* restore file position to starting sector */
			SeekSector(0);
		}

		public IsoReader(string path, IsoMode mode, bool isCC)
		{
			baseStream = new BufferedStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), 0x8000);
			length = baseStream.Length;

			this.mode = mode;

			if (mode == IsoMode.Mode2352)
				/* skip the first 24 bytes, it's just padding */
				baseStream.Seek(24, SeekOrigin.Begin);

			/* apply special settings if it is a CC iso */
			if (isCC)
			{
				/* apply offset seek of 40 as per extras */
				SeekSector(16);
				Seek(40, SeekOrigin.Current);

				/* check if CHRO is encountered */
				if (ReadInt32() == 0x4F524843)
					/* CyberCarton 1.17 */
					BuildCCToc(24);
				else
					/* CyberCarton 1.20 */
					BuildCCToc(125001);
			}
		}

		/// <summary>
		/// This overload always treats the image as CC.
		/// </summary>
		public IsoReader(string path, IsoMode mode)
			: this(path, mode, true)
		{
		}

		public CCFileInfo[] CCFileInfos
		{
			get { return this.ccfiles; }
		}

		public long SeekSector(long sector)
		{
			if (mode == IsoMode.Mode2048)
				return baseStream.Seek(sector * 2048, SeekOrigin.Begin);
			else
				return baseStream.Seek(sector * 2352 + 24, SeekOrigin.Begin);
		}

		/* Seek that computes 2048 block offsets */
		public long Seek(long position, SeekOrigin origin)
		{
			if (mode == IsoMode.Mode2048)
				return baseStream.Seek(position, origin);

			long offset;

			if (origin == SeekOrigin.Begin)
				offset = position;
			else if (origin == SeekOrigin.Current)
				offset = position + Position;
			else
				offset = Length + position;

			// Maps a 2048-byte logical offset to the raw 2352-byte sector layout, skipping each
			// sector's 24 header bytes; logical 5000 is sector 2, byte 904, so raw 2*2352 + 904 +
			// 24 = 5632.
			return baseStream.Seek(((offset / 2048) * 2352) + (offset % 2048) + 24, SeekOrigin.Begin);
		}

		public int ReadInt32()
		{
			// C# evaluates operands left to right, so the bytes are combined little-endian in
			// stream order.
			return ReadByte() | (ReadByte() << 8) | (ReadByte() << 16) | (ReadByte() << 24);
		}

		public UInt16 ReadUInt16()
		{
			return (UInt16)(ReadByte() | (ReadByte() << 8));
		}

		public Int16 ReadInt16()
		{
			return (Int16)(ReadByte() | (ReadByte() << 8));
		}

		public int ReadByte()
		{
			if (mode == IsoMode.Mode2048)
				return baseStream.ReadByte();

			int o = (int)baseStream.Position % 2352;

			/* skip the sector head */
			if (o < 24 || o >= 2072)
				Seek(0, SeekOrigin.Current);

			return baseStream.ReadByte();
		}

		/* Read that detects mode changes and passes to the right function */
		public int Read(byte[] buffer, int offset, int count)
		{
			if (mode == IsoMode.Mode2048)
				return baseStream.Read(buffer, offset, count);

			int amntread;
			int pos, bytesleft, read;

			amntread = 0;

			while (amntread < count)
			{
				pos = (int)Position;

				/* readlength is 2048 - (position % 2048) */
				bytesleft = 2048 - (pos & 2047);

				/* if what we have to read will not make us go over 
				 * a block, read exactly the amount */

				/* if the number of bytes we'd have read minus the number of bytes we 
				 * have to read does not go over the count, read and passover */
				if (bytesleft <= count - amntread)
				{
					read = baseStream.Read(buffer, offset + amntread, bytesleft);
					amntread += read;

					/* didnt read all bytes, break */
					if (read < bytesleft)
					{
						Seek(0, SeekOrigin.End);
						break;
					}

					// pos >> 11 is the current 2048-byte block, so this moves to the data start of
					// the next sector.
					SeekSector((pos >> 11) + 1);
				}
				/* we have to stop before the block ends */
				else
				{
					read = baseStream.Read(buffer, offset + amntread, count - amntread);
					amntread += read;

					/* didnt read all bytes, break */
					if (read < (count - amntread) + read)
					{
						Seek(0, SeekOrigin.End);
						break;
					}
				}
			}

			return amntread;
		}

		public long Length
		{
			get
			{
				if (baseStream == null)
					return 0;
				if (mode == IsoMode.Mode2048)
					return length;
				else
					return (length / 2352) * 2048;
			}
		}

		public long Position
		{
			get
			{
				if (baseStream == null)
					return -1;
				else if (mode == IsoMode.Mode2048)
					return baseStream.Position;
				else
					return (baseStream.Position / 2352) * 2048 + (baseStream.Position % 2352) - 24;
			}
		}

		public void Dispose()
		{
			if (baseStream != null)
				baseStream.Close();
		}
	}
}
