/*
 * Builds small disc images in a temporary directory and runs Program.Main and IsoReader against
 * them. CC lays out a table and patterned file sectors, Image writes them, and Data gives bytes
 * that depend on their user-data offset, so any read can be compared with Data at the same
 * position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace viewer
{
	public class ViewerTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own directory, deleted with
		/// its images in Dispose.
		/// </summary>
		private string dir = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		/* count bytes of an image's user data from pos on */
		static byte[] Data(long pos, int count)
		{
			byte[] b = new byte[count];
			for (int i = 0; i < count; i++)
				b[i] = (byte)((pos + i) % 251);
			return b;
		}

		/* writes the given sectors as 2048-byte sectors, or as raw 2352-byte sectors
		 * with a non-zero head and tail; the other sectors stay empty */
		string Image(bool raw, long count, Dictionary<long, byte[]> secs)
		{
			string path = Path.Combine(dir, Path.GetRandomFileName());
			int size = raw ? 2352 : 2048;

			using (FileStream f = File.Create(path))
			{
				f.SetLength(count * size);
				foreach (KeyValuePair<long, byte[]> s in secs)
				{
					byte[] b = new byte[size];
					Array.Fill(b, (byte)0xEE);
					// Raw sectors keep 24 head bytes and 280 tail bytes of 0xEE around the 2048
					// user bytes, so a reader that fails to skip them reads wrong values.
					s.Value.CopyTo(b, raw ? 24 : 0);
					f.Position = s.Key * size;
					f.Write(b);
				}
			}
			return path;
		}

		/* a table at sector ss, ending at t: file 0 at t (two sectors, padding 3),
		 * a flagged entry at t + 2, file 1 at t + 3 (padding 1), the end of disc at t + 4, 0 */
		string CC(bool raw, long ss, bool chro)
		{
			long t = ss + 1;
			Dictionary<long, byte[]> secs = new Dictionary<long, byte[]>();
			byte[] toc = new byte[2048];
			// Padding goes in the top byte, and the expected lengths match the sectors up to the
			// next entry times 2048, less eight bytes per padding unit: 2 * 2048 - 3 * 8 = 4072
			// and 2048 - 8 = 2040. The zero after the fourth entry ends the table in Main.
			int[] entries = { (int)t | 3 << 24, (int)t + 2 | 0x800000, (int)t + 3 | 1 << 24, (int)t + 4 };

			for (int n = 0; n < entries.Length; n++)
				BitConverter.GetBytes(entries[n]).CopyTo(toc, n * 4);
			secs[ss] = toc;
			for (long s = t; s < t + 4; s++)
				secs[s] = Data(s * 2048, 2048);
			if (chro)
			{
				secs[16] = new byte[2048];
				"CHRO"u8.ToArray().CopyTo(secs[16], 40);
			}
			return Image(raw, t + 4, secs);
		}

		string Plain()
		{
			Dictionary<long, byte[]> secs = new Dictionary<long, byte[]>();
			for (long s = 0; s < 3; s++)
				secs[s] = Data(s * 2048, 2048);
			return Image(true, 3, secs);
		}

		static string List(string path, string mode)
		{
			TextWriter o = Console.Out;
			StringWriter w = new StringWriter();
			// Main prints the listing to Console.Out, so Out is swapped for a StringWriter and
			// then restored.
			Console.SetOut(w);
			Assert.Equal(0, Program.Main(new[] { path, mode }));
			Console.SetOut(o);
			return w.ToString();
		}

		[Fact]
		public void ListsFilesOfTable117In2352Sectors()
		{
			// Index counts every entry, the flagged one included, while file ids skip it, so file
			// 1 has index 2.
			Assert.Equal("0\t0\t25\t4072\n1\t2\t28\t2040\n", List(CC(true, 24, true), "2352"));
		}

		[Fact]
		public void ListsFilesOfTable120()
		{
			Assert.Equal("0\t0\t125002\t4072\n1\t2\t125005\t2040\n", List(CC(false, 125001, false), "2048"));
		}

		[Fact]
		public void ExtractsFileById()
		{
			string image = CC(false, 24, true), output = Path.Combine(dir, "out");

			Assert.Equal(0, Program.Main(new[] { image, "2048", "0", output }));
			Assert.Equal(Data(25 * 2048, 4072), File.ReadAllBytes(output));
			// The flagged entry gets no id, so id 2 does not exist and Main returns 1.
			Assert.Equal(1, Program.Main(new[] { image, "2048", "2", output }));
		}

		[Fact]
		public void ReadsUserDataOfPlainImage()
		{
			using (IsoReader r = new IsoReader(Plain(), IsoReader.IsoMode.Mode2352, false))
			{
				Assert.Equal(3 * 2048, r.Length);
				Assert.Equal(Data(0, 1)[0], r.ReadByte());
				r.SeekSector(1);
				Assert.Equal(2048, r.Position);

				r.Seek(2045, SeekOrigin.Begin);
				Assert.Equal(BitConverter.ToInt16(Data(2045, 2)), r.ReadInt16());
				// These two bytes sit at 2047 and 2048, across a sector boundary.
				Assert.Equal(BitConverter.ToUInt16(Data(2047, 2)), r.ReadUInt16());
				r.Seek(2, SeekOrigin.Current);
				Assert.Equal(2051, r.Position);
				Assert.Equal(BitConverter.ToInt32(Data(2051, 4)), r.ReadInt32());

				byte[] buf = new byte[3000];
				r.Seek(1000, SeekOrigin.Begin);
				Assert.Equal(3000, r.Read(buf, 0, buf.Length));
				Assert.Equal(Data(1000, 3000), buf);
				Assert.Equal(4000, r.Position);

				/* a read past the end stops at the end */
				r.Seek(-144, SeekOrigin.End);
				// Seeking 144 back from 6144 lands at 6000, so only 144 bytes remain.
				Assert.Equal(144, r.Read(buf, 0, buf.Length));
				Assert.Equal(Data(6000, 144), buf[..144]);
				Assert.Equal(r.Length, r.Position);
			}
		}

		[Fact]
		public void RefusesImageWithoutTableAndBadArguments()
		{
			string image = Plain();

			Exception e = Assert.Throws<InvalidDataException>(() => new IsoReader(image, IsoReader.IsoMode.Mode2352));
			Assert.Equal("Invalid CC table of contents size", e.Message);
			Assert.Equal(1, Program.Main(new[] { image, "2352" }));
			Assert.Equal(1, Program.Main(new[] { image }));
		}
	}
}
