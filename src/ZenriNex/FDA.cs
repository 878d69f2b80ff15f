/*
 * Reads and writes a binary raster made of an int32 type code, int32 width and height (and depth
 * for volumes), then the samples. Codes in the 200s are 2D and those in the 300s are 3D. The last
 * two digits select the sample type: 00 bytes, 01 int32, 02 float, 03 double, 04 doubles in two
 * planes, and 10 three byte planes averaged. Byte and int32 samples are divided by 255 on load.
 * The save methods write float data for real images and double data for complex ones, and refuse
 * when an existing target cannot be opened exclusively.
 */
using System;
using System.IO;

namespace ZenriNex
{
	class FDA
	{
		/// <summary>
		/// Sets the output width and height before checking the code, so the caller sees them even
		/// when the method returns false. A 4×3 image with code 200 reads 12 bytes, and a byte of
		/// 255 becomes 1.0.
		/// </summary>
		public bool LoadFDA(string fn, ref float[] _IM, ref int WData, ref int HData)
		{
			using (BinaryReader sr = new BinaryReader(File.Open(fn, FileMode.Open)))
			{
				int[] hdr = new int[3];
				for (int i = 0; i < 3; i++)
				{
					hdr[i] = sr.ReadInt32();
				}
				WData = hdr[1];
				HData = hdr[2];
				int sixy = WData * HData;
				// Unknown codes are rejected after the header is read.
				if ((hdr[0] != 200) && (hdr[0] != 201) && (hdr[0] != 202) && (hdr[0] != 203) && (hdr[0] != 204) && (hdr[0] != 210))
				{
					return false;
				}
				if (hdr[0] != 204)
				{
					_IM = new float[sixy];
				}
				else
				{
					_IM = new float[2 * sixy];
				}
				float fact = 255;
				
				if (hdr[0] == 200)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = sr.ReadByte() / fact;
					}
				}
				if (hdr[0] == 201)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = sr.ReadInt32() / fact;
					}
				}
				if (hdr[0] == 202)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = sr.ReadSingle();
					}
				}
				if (hdr[0] == 203)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = (float)sr.ReadDouble();
					}
				}
				if (hdr[0] == 204)
				{
					for (int i = 0; i < 2*sixy; i++)
					{
						_IM[i] = (float)sr.ReadDouble();
					}
				}
				// Reads the whole R plane, then G, then B, and takes an integer mean: (10+20+31)/3
				// = 20, which becomes 20/255.
				if (hdr[0] == 210)
				{
					byte[] _R = new byte[sixy];
					byte[] _G = new byte[sixy];
					byte[] _B = new byte[sixy];
					for (int i = 0; i < sixy; i++)
					{
						_R[i] = sr.ReadByte();
					}
					for (int i = 0; i < sixy; i++)
					{
						_G[i] = sr.ReadByte();
					}
					for (int i = 0; i < sixy; i++)
					{
						_B[i] = sr.ReadByte();
					}
					for (int i = 0; i < sixy; i++)
					{
						int _m = _R[i] + _G[i] + _B[i];
						_m /= 3;
						_IM[i] = _m / fact;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Works like LoadFDA with a fourth header value for depth; code 304 reads 2·W·H·D doubles
		/// in file order.
		/// </summary>
		public bool LoadFDA3D(string fn, ref float[] _IM, ref int WData, ref int HData, ref int ZData)
		{
			using (BinaryReader sr = new BinaryReader(File.Open(fn, FileMode.Open)))
			{
				int[] hdr = new int[4];
				for (int i = 0; i < 4; i++)
				{
					hdr[i] = sr.ReadInt32();
				}
				WData = hdr[1];
				HData = hdr[2];
				ZData = hdr[3];
				int sixy = WData * HData * ZData;
				// Only the codes decoded below pass, as in LoadFDA.
				if ((hdr[0] != 300) && (hdr[0] != 301) && (hdr[0] != 302) && (hdr[0] != 303) && (hdr[0] != 304) && (hdr[0] != 310))
				{
					return false;
				}
				if (hdr[0] != 304)
				{
					_IM = new float[sixy];
				}
				else
				{
					_IM = new float[2 * sixy];
				}
				float fact = 255;

				if (hdr[0] == 300)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = sr.ReadByte() / fact;
					}
				}
				if (hdr[0] == 301)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = sr.ReadInt32() / fact;
					}
				}
				if (hdr[0] == 302)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = sr.ReadSingle();
					}
				}
				if (hdr[0] == 303)
				{
					for (int i = 0; i < sixy; i++)
					{
						_IM[i] = (float)sr.ReadDouble();
					}
				}
				if (hdr[0] == 304)
				{
					for (int i = 0; i < 2 * sixy; i++)
					{
						_IM[i] = (float)sr.ReadDouble();
					}
				}

				if (hdr[0] == 310)
				{
					byte[] _R = new byte[sixy];
					byte[] _G = new byte[sixy];
					byte[] _B = new byte[sixy];
					for (int i = 0; i < sixy; i++)
					{
						_R[i] = sr.ReadByte();
					}
					for (int i = 0; i < sixy; i++)
					{
						_G[i] = sr.ReadByte();
					}
					for (int i = 0; i < sixy; i++)
					{
						_B[i] = sr.ReadByte();
					}
					for (int i = 0; i < sixy; i++)
					{
						int _m = _R[i] + _G[i] + _B[i];
						_m /= 3;
						_IM[i] = _m / fact;
					}
				}
				return true;
			}
		}

		private bool FileIsAccessible(string fn)
		{
			try
			{
				using (File.Open(fn, FileMode.Open, FileAccess.Read, FileShare.None)) { };
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes code 202, then width, height and W·H floats, replacing any existing file.
		/// </summary>
		public bool SaveF2F(float[] _OUT, int _W, int _H, string  fn )
		{
			if (File.Exists(fn))
			{
				if (!FileIsAccessible(fn)) {
					Console.WriteLine("File access error.");
					return false;
				};
			}
			using (BinaryWriter sr = new BinaryWriter(File.Open(fn, FileMode.Create)))
			{
				int _mode = 202;
				sr.Write(_mode);
				sr.Write(_W);
				sr.Write(_H);
				int six = _W * _H;
				for (int i = 0; i < six; i++)
				{
					sr.Write(_OUT[i]);
				}
			}
			return true;
		}

		/// <summary>
		/// Writes code 302 and all W·H·Z floats in slice order.
		/// </summary>
		public bool SaveF3F(float[] _OUT, int _W, int _H, int _Z, string fn)
		{
			if (File.Exists(fn))
			{
				if (!FileIsAccessible(fn))
				{
					Console.WriteLine("File access error.");
					return false;
				};
			}
			using (BinaryWriter sr = new BinaryWriter(File.Open(fn, FileMode.Create)))
			{
				int _mode = 302;
				sr.Write(_mode);
				sr.Write(_W);
				sr.Write(_H);
				sr.Write(_Z);
				int sixy = _W * _H * _Z;
				for (int i = 0; i < sixy; i++)
				{
					sr.Write(_OUT[i]);
				}
			}
			return true;
		}

		/// <summary>
		/// Writes code 204 and then 2·W·H values widened to double, the real plane first and then
		/// the imaginary plane.
		/// </summary>
		public bool SaveF2CX(float[] _OUT, int _W, int _H, string fn)
		{
			if (File.Exists(fn))
			{
				if (!FileIsAccessible(fn))
				{
					Console.WriteLine("File access error.");
					return false;
				};
			}
			using (BinaryWriter sr = new BinaryWriter(File.Open(fn, FileMode.Create)))
			{
				int _mode = 204;
				sr.Write(_mode);
				sr.Write(_W);
				sr.Write(_H);

				int six = 2*_W * _H;
				for (int i = 0; i < six; i++)
				{
					double val = _OUT[i];
					sr.Write(val);
				}
			}
			return true;
		}

		/// <summary>
		/// Writes code 304 and 2·W·H·Z doubles, in the order _OUT holds them.
		/// </summary>
		public bool SaveF3CX(float[] _OUT, int _W, int _H, int _Z, string fn)
		{
			if (File.Exists(fn))
			{
				if (!FileIsAccessible(fn))
				{
					Console.WriteLine("File access error.");
					return false;
				};
			}
			using (BinaryWriter sr = new BinaryWriter(File.Open(fn, FileMode.Create)))
			{
				int _mode = 304;
				sr.Write(_mode);
				sr.Write(_W);
				sr.Write(_H);
				sr.Write(_Z);
				int six = 2 * _W * _H * _Z;
				for (int i = 0; i < six; i++)
				{
					double val = _OUT[i];
					sr.Write(val);
				}
			}
			return true;
		}
	}
}
