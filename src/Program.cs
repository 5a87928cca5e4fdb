using System;
using System.IO;

/*
 *   viewer <image> <2048|2352> [<file id> <output file>]
 *   lists the files of a CC image, or extracts the file with the given id
 */
namespace viewer
{
	class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2 && args.Length != 4)
			{
				Console.Error.WriteLine("usage: viewer <image> <2048|2352> [<file id> <output file>]");
				return 1;
			}

			try
			{
				// Enum.Parse also accepts any number, so IsDefined rejects one that names no mode.
				IsoReader.IsoMode mode = (IsoReader.IsoMode)Enum.Parse(typeof(IsoReader.IsoMode), args[1]);
				if (!Enum.IsDefined(mode))
					throw new ArgumentException("Invalid mode " + args[1]);
				long id = args.Length == 4 ? long.Parse(args[2]) : -1;

				using (IsoReader iso = new IsoReader(args[0], mode))
				{
					foreach (IsoReader.CCFileInfo f in iso.CCFileInfos)
					{
						/* an empty sector ends the table */
						if (f.Sector == 0)
							break;

						/* flagged entries and the end of disc are no files */
						if (f.FileId == -1)
							continue;

						if (args.Length == 2)
							Console.WriteLine(f.FileId + "\t" + f.Index + "\t" + f.Sector + "\t" + f.Length);
						else if (f.FileId == id)
						{
							// Only the bytes Read returns are written, so a short image gives a
							// short file.
							byte[] buf = new byte[f.Length];
							iso.SeekSector(f.Sector);

							using (FileStream o = File.Create(args[3]))
								o.Write(buf, 0, iso.Read(buf, 0, buf.Length));
							return 0;
						}
					}
				}

				// Reaching here with an id means no listed entry matched it.
				if (args.Length == 4)
					throw new ArgumentException("No file with id " + args[2]);
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
