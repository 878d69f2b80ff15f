/*
 * End-to-end tests for ConsoleApp1, plus direct checks of the FDA file loader. Each program test
 * writes an input volume to in.fda with FDA and calls Run. Run builds ConsoleApp1PAR.xml from
 * DefaultPAR.xml with the chosen settings, removes old outputs and runs the program under Mono.
 * LoadOut then checks the header code and dimensions of out.fda. The assertions expect invert.onnx
 * to yield 1 - x and sumchannels.onnx to add a slice's two planes. Decode writes small FDA files
 * by hand to test how LoadFDA3D reads each sample code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;
using ZenriNex;

namespace ConsoleApp1.Tests
{
	/// <summary>
	/// Starts the built ConsoleApp1.exe under Mono in this output folder, as a user does, with a
	/// settings file written beside it, and reads what it writes with the project's FDA class. The
	/// tests share the folder, so they stay in one class and run one after another.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// The program, its models, the settings and every in and out file live in this one folder.
		/// </summary>
		private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
		private readonly FDA fda = new FDA();

		/// <summary>
		/// Writes the shipped settings with the given tag, value pairs changed, runs the program and
		/// returns what it printed.
		/// </summary>
		private static string Run(params string[] tagValues)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(Dir, "DefaultPAR.xml"));
			// tagValues alternates tag and value, and only the first element with each tag
			// changes. An odd count throws at tagValues[i + 1], and a missing tag fails on the
			// null element.
			for (int i = 0; i < tagValues.Length; i += 2)
			{
				((XmlElement)doc.GetElementsByTagName(tagValues[i])[0]).SetAttribute("Value", tagValues[i + 1]);
			}
			doc.Save(Path.Combine(Dir, "ConsoleApp1PAR.xml"));
			// Deleting the old outputs keeps a failed run from leaving a stale file for LoadOut or
			// for the File.Exists check. File.Delete does nothing when the file is absent.
			File.Delete(Path.Combine(Dir, "out.fda"));
			File.Delete(Path.Combine(Dir, "outprev.fda"));

			ProcessStartInfo psi = new ProcessStartInfo("mono", "\".\\ConsoleApp1.exe\"");
			psi.WorkingDirectory = Dir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			// MONO_IOMAP=all lets Mono resolve the backslash path and mismatched file-name case.
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process p = Process.Start(psi))
			{
				// Stderr is read asynchronously while stdout is read to the end, so neither pipe
				// can fill and stall the child. Both streams are joined, so messages from either
				// can be asserted.
				var err = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output + err.Result;
			}
		}

		/// <summary>
		/// A fixed seed makes the samples repeatable, each in [0, 1).
		/// </summary>
		private static float[] Samples(int n, int seed)
		{
			Random rnd = new Random(seed);
			float[] x = new float[n];
			for (int i = 0; i < n; i++)
			{
				x[i] = (float)rnd.NextDouble();
			}
			return x;
		}

		/// <summary>
		/// code is the int the file must start with: 302 for a real volume and 304 for a complex
		/// one in these tests.
		/// </summary>
		private float[] LoadOut(int code, int w, int h, int z)
		{
			string fn = Path.Combine(Dir, "out.fda");
			Assert.Equal(code, BitConverter.ToInt32(File.ReadAllBytes(fn), 0));
			float[] im = new float[1];
			int tx = 0, ty = 0, tz = 0;
			Assert.True(fda.LoadFDA3D(fn, ref im, ref tx, ref ty, ref tz));
			Assert.Equal(new[] { w, h, z }, new[] { tx, ty, tz });
			return im;
		}

		[Fact]
		public void RealVolumeIsInvertedAndPreviewHoldsLastSlice()
		{
			// One 80 by 64 slice holds 5120 samples, and the volume has two slices.
			int six = 80 * 64;
			float[] x = Samples(six * 2, 1);
			fda.SaveF3F(x, 80, 64, 2, Path.Combine(Dir, "in.fda"));

			Run("ONNXmodel", "invert.onnx", "PatchModeStratifiedNb", "2", "PatchModeShuffle", "true", "ShowPreview", "true");

			float[] y = LoadOut(302, 80, 64, 2);
			for (int i = 0; i < x.Length; i++)
			{
				Assert.Equal(1 - x[i], y[i], 1e-5);
			}
			string fnPrev = Path.Combine(Dir, "outprev.fda");
			// The preview carries code 202 and must match the second, last slice of out.fda.
			Assert.Equal(202, BitConverter.ToInt32(File.ReadAllBytes(fnPrev), 0));
			float[] prev = new float[1];
			int w = 0, h = 0;
			Assert.True(fda.LoadFDA(fnPrev, ref prev, ref w, ref h));
			// Opening the preview with FileShare.None fails if LoadFDA left its handle open.
			File.Open(fnPrev, FileMode.Open, FileAccess.Read, FileShare.None).Close();
			Assert.Equal(new[] { 80, 64 }, new[] { w, h });
			for (int i = 0; i < six; i++)
			{
				Assert.Equal(y[six + i], prev[i], 1e-6);
			}
		}

		[Fact]
		public void ComplexVolumeIsInvertedAndScaledInBothPlanes()
		{
			float[] x = Samples(64 * 64 * 2 * 2, 2);
			fda.SaveF3CX(x, 64, 64, 2, Path.Combine(Dir, "in.fda"));

			// CPUonly is false, yet the run still has to report the missing GPU and finish.
			string output = Run("ONNXmodel", "invert.onnx", "INCX", "true", "OUTCX", "true", "OUTnorm", "true", "FactorDyn", "2", "CPUonly", "false");

			Assert.Contains("GPU unavailable.", output);
			float[] y = LoadOut(304, 64, 64, 2);
			Assert.Equal(x.Length, y.Length);
			for (int i = 0; i < x.Length; i++)
			{
				// With OUTnorm and FactorDyn 2, x = 0.25 gives (1 - 0.25) * 2 - 1 = 0.5.
				Assert.Equal((1 - x[i]) * 2 - 1, y[i], 1e-5);
			}
		}

		[Fact]
		public void ComplexInputWithRealOutputKeepsEverySlice()
		{
			int six = 64 * 64;
			float[] x = Samples(six * 2 * 3, 3);
			fda.SaveF3CX(x, 64, 64, 3, Path.Combine(Dir, "in.fda"));

			Run("ONNXmodel", "sumchannels.onnx", "ONNXlayeronename", "cplx", "INCX", "true", "OUTCX", "false");

			float[] y = LoadOut(302, 64, 64, 3);
			for (int k = 0; k < 3; k++)
			{
				for (int i = 0; i < six; i++)
				{
					// Slice k starts at k * 2 * six, with its real plane first and its imaginary
					// plane after it.
					Assert.Equal(x[k * 2 * six + i] + x[k * 2 * six + six + i], y[k * six + i], 1e-5);
				}
			}
		}

		[Theory]
		[InlineData("false")]
		[InlineData("true")]
		public void NormalisedPatchesAreRestoredToTheirRange(string robust)
		{
			float[] x = new float[64 * 64];
			for (int i = 0; i < x.Length; i++)
			{
				// A checkerboard of 0.2 and 0.6 sets the patch range to [0.2, 0.6].
				x[i] = ((i / 64 + i % 64) % 2 == 0) ? 0.2f : 0.6f;
			}
			fda.SaveF3F(x, 64, 64, 1, Path.Combine(Dir, "in.fda"));

			Run("ONNXmodel", "invert.onnx", "NormPatch", "true", "NormPatchRobust", robust);

			float[] y = LoadOut(302, 64, 64, 1);
			for (int i = 0; i < x.Length; i++)
			{
				// If the patch is mapped to [0, 1], inverted and mapped back, 0.2 becomes 0 then 1
				// then 0.6. That is 0.8 - x, and both robust modes must agree.
				Assert.Equal(0.8 - x[i], y[i], 1e-5);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void FastFor512RunsOnePatchPerSlice(bool complex)
		{
			float[] x = Samples(512 * 512 * (complex ? 2 : 1), 4);
			if (complex)
			{
				fda.SaveF3CX(x, 512, 512, 1, Path.Combine(Dir, "in.fda"));
			}
			else
			{
				fda.SaveF3F(x, 512, 512, 1, Path.Combine(Dir, "in.fda"));
			}

			string cx = complex ? "true" : "false";
			string output = Run("ONNXmodel", "invert.onnx", "ONNXW", "512", "ONNXH", "512", "FastFor512", "true", "OUTnorm", "true", "INCX", cx, "OUTCX", cx);

			// No per-patch message may appear when a whole 512 slice goes through in one pass.
			Assert.DoesNotContain("process patch", output);
			float[] y = LoadOut(complex ? 304 : 302, 512, 512, 1);
			for (int i = 0; i < x.Length; i++)
			{
				// With OUTnorm, x = 0.5 gives 0 for complex data and 127.5 for real data.
				Assert.Equal(complex ? (1 - x[i]) * 2 - 1 : (1 - x[i]) * 255, y[i], 1e-3);
			}
		}

		[Fact]
		public void RealInputWithComplexOutputGetsAZeroImaginaryPlane()
		{
			int six = 64 * 64;
			float[] x = Samples(six * 2, 6);
			fda.SaveF3F(x, 64, 64, 2, Path.Combine(Dir, "in.fda"));

			Run("ONNXmodel", "invert.onnx", "OUTCX", "true");

			float[] y = LoadOut(304, 64, 64, 2);
			for (int k = 0; k < 2; k++)
			{
				for (int i = 0; i < six; i++)
				{
					Assert.Equal(1 - x[k * six + i], y[k * 2 * six + i], 1e-5);
					// The imaginary plane must be exactly zero.
					Assert.Equal(0, y[k * 2 * six + six + i]);
				}
			}
		}

		[Fact]
		public void TwoDimensionalInputIsRefused()
		{
			fda.SaveF2F(Samples(64 * 64, 5), 64, 64, Path.Combine(Dir, "in.fda"));

			string output = Run("ONNXmodel", "invert.onnx");

			Assert.Contains("Input data wrong format.", output);
			// Run deleted out.fda beforehand, so its absence shows the program wrote nothing.
			Assert.False(File.Exists(Path.Combine(Dir, "out.fda")));
		}

		private float[] Decode(int code, Action<BinaryWriter> samples)
		{
			// The header is the sample code and then dimensions 3, 1 and 1, so three samples
			// follow.
			string fn = Path.Combine(Dir, "decode" + code + ".fda");
			using (BinaryWriter bw = new BinaryWriter(File.Open(fn, FileMode.Create)))
			{
				bw.Write(code);
				bw.Write(3);
				bw.Write(1);
				bw.Write(1);
				samples(bw);
			}
			float[] im = new float[1];
			int tx = 0, ty = 0, tz = 0;
			bool loaded = fda.LoadFDA3D(fn, ref im, ref tx, ref ty, ref tz);
			// The loader has released the file on both the accepted and the refused path.
			File.Open(fn, FileMode.Open, FileAccess.Read, FileShare.None).Close();
			return loaded ? im : null;
		}

		[Fact]
		public void LoadFDA3DDecodesEachSampleCode()
		{
			// Code 300 stores bytes and code 301 stores ints, both divided by 255, while code 303
			// stores doubles unscaled.
			Assert.Equal(new[] { 0f, 1f, 51f / 255 }, Decode(300, w => w.Write(new byte[] { 0, 255, 51 })));
			Assert.Equal(new[] { -255f / 255, 510f / 255, 7f / 255 }, Decode(301, w => { w.Write(-255); w.Write(510); w.Write(7); }));
			Assert.Equal(new[] { 0.25f, -3f, 1e6f }, Decode(303, w => { w.Write(0.25); w.Write(-3.0); w.Write(1e6); }));
			// R, G and B planes: the means 764 / 3, 3 / 3 and 10 / 3 are truncated to 254, 1 and 3.
			Assert.Equal(new[] { 254f / 255, 1f / 255, 3f / 255 }, Decode(310, w => w.Write(new byte[] { 255, 0, 3, 255, 0, 3, 254, 3, 4 })));
			// An unknown code such as 299 makes LoadFDA3D return false, so Decode gives null.
			Assert.Null(Decode(299, w => w.Write(new byte[] { 1, 2, 3 })));
		}
	}
}
