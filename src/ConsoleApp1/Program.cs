/*
 * Reads run settings through PARXML, loads a 3D volume through FDA, then runs an ONNX model over
 * each z-slice in overlapping square patches and writes the stacked result. Within a slice, data
 * flows from _im to _in, to _inpatch, through the model into _outpatch, and is then summed into
 * _imPREV under a radial weight kept in _weight. The sums are divided by that weight and the slice
 * is copied into _imOUT. INCX and OUTCX switch input and output between one real plane and two
 * planes per slice, and the session runs on CUDA unless CPUonly is set.
 */
namespace ConsoleApp1
{
    using ZenriNex;
    using GalriTec;
    using Microsoft.ML.OnnxRuntime;
    using Microsoft.ML.OnnxRuntime.Tensors;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
	
    class Program
    {

		/// <summary>
		/// Settings must be read before anything else, since every path, size and switch comes from
		/// them. If Read reports that nothing was loaded, the program exits without a message or
		/// output.
		/// </summary>
		static void Main(string[] args)
		{
            FDA fda = new FDA();
			PARXML parxml = new PARXML();
			parxml.Init();
			if (!parxml.Read())
            {
				return;
            }
			string fnIN = parxml.fnIN;
			string fnOUTPREV = parxml.fnOUTPREV;
			string fnOUT = parxml.fnOUT;

			int lx, lz;
			int tx = 0;
			int ty = 0;
			int tz = 0;
			float[] _im = new float[1];
			if (!fda.LoadFDA3D(fnIN, ref _im, ref tx, ref ty, ref tz))
			{
				Console.WriteLine("Input data wrong format.");
				return;
			}
			
			// six is the pixel count of one slice and sixy the voxel count of the volume. For
			// example, tx=ty=256 gives six=65536, and a complex input doubles the slice stride
			// sixCX to 131072.
			int sixy = tx * ty * tz;
			int six = tx * ty;
			int sixyCX = sixy;
			int sixCX = six;
			if (parxml.INCX)
			{
				sixCX *= 2;
			}
			// The output holds two planes per slice when it is complex, whatever the input.
			int sixOUT = six;
			if (parxml.OUTCX)
			{
				sixyCX *= 2;
				sixOUT *= 2;
			}

			float[] _imOUT = new float[sixyCX];
			for (lx=0; lx < sixyCX; lx++)
            {
				_imOUT[lx] = 0;
            }
			float[] _imPREV = new float[sixOUT];
			for (lx = 0; lx < sixOUT; lx++)
			{
				_imPREV[lx] = 0;
			}
			float[] _in = new float[sixCX];
			for (lx = 0; lx < sixCX; lx++)
			{
				_in[lx] = 0;
			}

			Console.WriteLine("Load ONNX network.");

			// Patches are square, with both sides taken from ONNXW. pSixy is the patch pixel
			// count, and each buffer doubles it for a complex side so the second plane can follow
			// the first.
			string modelFilePath = parxml.ONNXmodel;
			string pOneNAME = parxml.ONNXlayeronename;
			int pw = parxml.ONNXW;
			int ph = pw;
			int pSixy = pw * ph;
			int pSixyInput = pSixy;
			int pSixyOutput = pSixy;
			if (parxml.INCX)
			{
				pSixyInput *= 2;
			}
			if (parxml.OUTCX)
			{
				pSixyOutput *= 2;
			}

			int deviceId = 0;
			var so = new SessionOptions();
			so.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
			// A CPU session is built first so that one exists if CUDA setup throws. When the CUDA
			// session is created it replaces the CPU one, which is then disposed; on any exception
			// the CPU session is kept and a message is printed.
			InferenceSession session = new InferenceSession(modelFilePath, so);
			if (!parxml.CPUonly)
			{
				try
				{
					so.ExecutionMode = ExecutionMode.ORT_PARALLEL;
					so.AppendExecutionProvider_CUDA(deviceId);
					InferenceSession cpuSession = session;
					session = new InferenceSession(modelFilePath, SessionOptions.MakeSessionOptionWithCudaProvider(deviceId));
					cpuSession.Dispose();
				}
				catch (Exception)
				{
					Console.WriteLine("GPU unavailable.");
				}
			}

			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			string patchMode;
			// Every slice is handled the same way and independently, reading from _im and writing
			// its own block of _imOUT.
			for (lz = 0; lz < tz; lz++)
            {
				// li is where slice lz starts in _im, stepping by sixCX so a complex slice copies
				// both of its planes.
				int li = lz * sixCX;
				for (lx = 0; lx < sixCX; lx++)
				{
					_in[lx] = _im[lx + li];
				}
				
				float[] _inpatch = new float[pSixyInput];
				float[] _outpatch = new float[pSixyOutput];
				
				int bcx, bcy;
				int bdx, bdy;
				int bax, bay;
				int nmbrPasses;

				patchMode = parxml.PatchMode;
				nmbrPasses = parxml.PatchModeStratifiedNb;
				if (patchMode == "Stratified")
				{
					int bsx;
					int bsy;
					int bpass, nb;
					int k = 0;
					int samplewidth=0;
					int sampleheight=0;
					Random rshuff = new Random();

					int samplestratified = 0;
					// Counts the patch origins on a grid with steps of pw/3 and ph/3, starting
					// half a patch before the edge. For ty=256 and ph=64, bdy runs -32, -11, 10
					// and so on while below 266, which gives 15 rows.
					for (bdy = -ph/2 ; bdy < ty + ph / 6 ; bdy += ph / 3)
					{
						for (bdx = -pw / 2; bdx < tx + pw / 6; bdx += pw / 3)
						{
							samplestratified++;
						}					
					}
					int[] asamplestratifiedy = new int[samplestratified];
					int[] asamplestratifiedx = new int[samplestratified];

					// Repeats the same bounds so k ends equal to samplestratified. Each origin is
					// moved by a random offset from 0 to one step less one, so the patches do not
					// align with a fixed grid.
					for (bdy = -ph / 2; bdy < ty + ph / 6; bdy += ph / 3)
					{
						for (bdx = -pw / 2; bdx < tx + pw / 6; bdx += pw / 3)
						{
							samplewidth = rshuff.Next(pw/3);
							sampleheight = rshuff.Next(ph / 3);
							asamplestratifiedy[k] = bdy + sampleheight;
							asamplestratifiedx[k] = bdx + samplewidth;
							k++;
						}
					}
					if (parxml.PatchModeShuffle)
					{
						// Both arrays are permuted with the same swaps, so each x stays paired
						// with its y.
						Shuffle(ref asamplestratifiedx, ref asamplestratifiedy, samplestratified);
					}

					// A weight of -1 marks a pixel that no patch has written yet, and _imPREV
					// starts as the real plane of the input slice.
					float[] _weight = new float[six];
					for (int i = 0; i < six; i++)
                    {
						_weight[i] = -1;						
						_imPREV[i] = _in[i];
					}

					// Builds a weight of 1 - r²/pw², measured from the patch centre. For pw=64 the
					// centre gets 1 and the corner (0,0) gets (4096-2048)/4096 = 0.5.
					float[] _mask = new float[six];
					for (bdy = 0; bdy < (ph); bdy++)
					{
						for (bdx = 0; bdx < (pw); bdx++)
						{
							_mask[bdy*(pw) + bdx] = (bdy - ph / 2) * (bdy - ph / 2) + (bdx - pw / 2) * (bdx - pw / 2);
							_mask[bdy * (pw) + bdx] = (pw * pw - _mask[bdy * (pw) + bdx]) / ((pw) * (pw));
							if (_mask[bdy * (pw) + bdx] < 0)
								_mask[bdy * (pw) + bdx] = 0;
						}
					}
					// In this mode a 512-wide slice uses a single patch at (0,0). Blending is
					// skipped, and the patch output is copied straight into _imPREV after each
					// pass.
					if (parxml.FastFor512 && tx == 512)
                    {
						asamplestratifiedx[0] = 0;
						asamplestratifiedy[0] = 0;
						samplestratified = 1;
                    }

					for (bpass = 0; bpass < nmbrPasses; bpass++)
					{
						int pp = 0;
						for (nb = 0; nb < samplestratified; nb++) //loop on each patch of uniform sampling
						{
							bay = asamplestratifiedy[nb];
							bax = asamplestratifiedx[nb];

							// Out-of-range rows and columns are mirrored back into the slice. With
							// ty=256, row 260 reads row 251 and row -5 reads row 5.
							for (bcy = 0; bcy < (ph); bcy++)                                         //loop on each row of 2D data patch
							{
								bsy = bcy + bay;
								if (bsy >= ty)
                                {
									bsy = 2 * ty - bsy - 1;
								}
								if (bsy < 0)
								{
									bsy = -bsy;
								}

								for (bcx = 0; bcx < (pw); bcx++)                                          //loop on each column of 2D data patch
								{
									bsx = bcx + bax;
									if (bsx >= tx)
									{
										bsx = 2 * tx - bsx -1;
									}
									if (bsx < 0)
									{
										bsx = -bsx;
									}

									_inpatch[bcy * (pw) + bcx] = _in[bsy * tx + bsx];      //copying input to inpatch2D
									if (parxml.INCX)
                                    {
										// The imaginary plane sits after pSixy in the patch and
										// after six in the slice.
										_inpatch[pSixy + bcy * (pw) + bcx] = _in[six + bsy * tx + bsx];      //copying input to inpatch2D
									}
								}
							}

							float minpatch = 0;
							float maxpatch = 0;

							// minpatch and maxpatch are kept so that StandPatch can map the model
							// output back to the input's scale. In robust mode these are the
							// clipped bounds, not the true extremes.
							if (parxml.NormPatch)
                            {
								if (parxml.NormPatchRobust)
                                {
									NormPatchRobust(pw, ph, ref _inpatch, ref minpatch, ref maxpatch);
								}
								else
                                {
									NormPatch(pw, ph, ref _inpatch, ref minpatch, ref maxpatch);
                                }
                            }
							//run onnx neural network on patch:
							if (!parxml.INCX)
							{
								// Both calls pass the input name from the ONNXlayeronename setting.
								Inference(session, pOneNAME, pw, ph, _inpatch, ref _outpatch);
							}
							else
                            {
								InferenceCX(session, pOneNAME, pw, ph, _inpatch, ref _outpatch, parxml.OUTCX);
                            }

							if (parxml.NormPatch)
							{
								StandPatch(pw, ph, minpatch, maxpatch, ref _outpatch);
							}

							// Only the patch centre, with a border of pw/6 trimmed on each side,
							// is accumulated. For pw=64 that is rows and columns 10 to 53, and
							// pixels outside the slice are dropped.
							if (!parxml.FastFor512 || (tx != 512))
							{
								for (bcy = (ph) / 6; bcy < ph - (ph) / 6; bcy++)             //summation of overlapping regions
								{
									for (bcx = (pw) / 6; bcx < (pw) - (pw) / 6; bcx++)
									{
										bsy = bcy + bay;
										bsx = bcx + bax;
										if (bsx >= 0 && bsy >= 0 && bsx < tx && bsy < ty)
										{
											// The first patch to reach a pixel replaces the seeded
											// input value, and later patches add their weighted
											// value and their weight.
											if (_weight[bsy * tx + bsx] < 0)
											{
												_imPREV[bsy * tx + bsx] = _mask[bcy * (pw) + bcx] * _outpatch[bcy * (pw) + bcx];
												if (parxml.OUTCX)
                                                {
													_imPREV[six + bsy * tx + bsx] = _mask[bcy * (pw) + bcx] * _outpatch[pSixy + bcy * (pw) + bcx];
												}
												_weight[bsy * tx + bsx] = _mask[bcy * (pw) + bcx];
											}
											else
											{
												_imPREV[bsy * tx + bsx] = _imPREV[bsy * tx + bsx] + _mask[bcy * (pw) + bcx] * _outpatch[bcy * (pw) + bcx];
												if (parxml.OUTCX)
                                                {
													_imPREV[six + bsy * tx + bsx] = _imPREV[six + bsy * tx + bsx] + _mask[bcy * (pw) + bcx] * _outpatch[pSixy + bcy * (pw) + bcx];
												}

												_weight[bsy * tx + bsx] = _weight[bsy * tx + bsx] + _mask[bcy * (pw) + bcx];
											}
										}
									}
								}
							}

							
							if (pp == 0)
							{
								Console.WriteLine("Plane"+ lz.ToString() + " of " + tz.ToString() + " Pass " + bpass.ToString() + " of " + nmbrPasses.ToString());
							}
							pp++;
							// Every fourth patch prints progress and, if enabled, writes a
							// preview. The preview divides the running sums by the weights, and
							// the real preview is also scaled by 255.
							if ((pp % 4) == 0)        //progress
							{
								Console.WriteLine("Plane" + lz.ToString() + " of " + tz.ToString() + " Pass " + bpass.ToString() + " of " + nmbrPasses.ToString() + " process patch " + pp.ToString() + " of " + samplestratified.ToString() );
								if (parxml.ShowPreview)
								{
									if (!parxml.OUTCX)
									{
										float[] dt = new float[six];
										for (bcx = 0; bcx < six; bcx++)
										{
											dt[bcx] = _imPREV[bcx] * 255;
											if (_weight[bcx] > 0)
												dt[bcx] = dt[bcx] / _weight[bcx];
										}
										fda.SaveF2F(dt, tx, ty, fnOUTPREV);

									}
									else
                                    {
										float[] dt2 = new float[sixOUT];
										for (bcx = 0; bcx < six; bcx++)
										{
											dt2[bcx] = _imPREV[bcx];
											if (_weight[bcx] > 0)
												dt2[bcx] = dt2[bcx] / _weight[bcx];
										}
										for (bcx = six; bcx < sixOUT; bcx++)
										{
											dt2[bcx] = _imPREV[bcx];
											if (_weight[bcx - six] > 0)
												dt2[bcx] = dt2[bcx] / _weight[bcx - six];
										}
										fda.SaveF2CX(dt2, tx, ty, fnOUTPREV);
									}
								}

							}
						}

						if (parxml.FastFor512 && tx == 512)
						{
							for (bcx = 0; bcx < six; bcx++)
							{
								_imPREV[bcx] = _outpatch[bcx];
								if (parxml.OUTCX)
								{
									_imPREV[six + bcx] = _outpatch[pSixy + bcx];
								}
							}
						}

					}

					Console.WriteLine("Plane" + lz.ToString() + " of " + tz.ToString() + " Normalization.");
					// Turns the weighted sums into weighted means, leaving any pixel whose weight
					// is 0 untouched. Both planes of a complex output share the weight of the real
					// plane.
					if (!parxml.FastFor512 || (tx != 512))
					{
						for (bcx = 0; bcx < six; bcx++)
						{
							if (_weight[bcx] != 0)
							{
								_imPREV[bcx] = _imPREV[bcx] / _weight[bcx];
							}
						}
						if (parxml.OUTCX)
                        {
							for (bcx = six; bcx < sixOUT; bcx++)
							{
								if (_weight[bcx-six] != 0)
								{
									_imPREV[bcx] = _imPREV[bcx] / _weight[bcx-six];
								}
							}
						}
					}

					if (parxml.ShowPreview)
					{
						if (!parxml.OUTCX)
						{
							fda.SaveF2F(_imPREV, tx, ty, fnOUTPREV);
						}
						else
						{
							fda.SaveF2CX(_imPREV, tx, ty, fnOUTPREV);
						}						
					}
				}

				// Real output is scaled by 255. Complex output maps v to v·FactorDyn -
				// FactorDyn/2, so with FactorDyn=2 the value 0 becomes -1 and 1 becomes 1.
				if (parxml.OUTnorm)
                {
					if (!parxml.OUTCX)
					{
						Console.WriteLine("Plane" + lz.ToString() + " of " + tz.ToString() + " output data finalization.");
						for (lx = 0; lx < sixOUT; lx++)
                        {
							_imPREV[lx] = _imPREV[lx] * 255;
						}
					}
					else
                    {
						float fact = (float)parxml.FactorDyn;
						float addm = fact/2;
						for (lx = 0; lx < sixOUT; lx++)
						{
							_imPREV[lx] = _imPREV[lx] * fact-addm;
						}
					}
                }

				// When patch mode is not "Stratified", _imPREV is copied out unchanged, as zeros
				// for the first slice and the previous slice's result after that. Real output has
				// one plane per slice, complex output two.
				for (lx = 0; lx < sixOUT; lx++)
				{
					_imOUT[lx + lz * sixOUT] = _imPREV[lx];
				}
			}

			
			stopwatch.Stop();
			// The time covers slice processing only, not loading the model or input, nor saving
			// the output.
			Console.WriteLine("Execution time: " + stopwatch.Elapsed.TotalMilliseconds.ToString() + "ms.");
			if (!parxml.OUTCX)
			{
				fda.SaveF3F(_imOUT, tx, ty, tz, fnOUT);
			}
			else
			{
				fda.SaveF3CX(_imOUT, tx, ty, tz, fnOUT);
			}
			Console.WriteLine("Operation completed.");
		}

		/// <summary>
		/// Writes the patch into an input tensor of shape 1×W×H×1 under the given input name and
		/// runs the session. The first W·H values of the first output are then copied into OUT.
		/// </summary>
		private static void Inference(InferenceSession session, string nameLayer1, int W, int H, float[] IN, ref float[] OUT)
		{
			int six = W * H;
			int lx, ly, lz;
			Tensor<float> inputTensor = new DenseTensor<float>(new[] { 1, W, H, 1 });
			for (ly = 0; ly < H; ly++)
			{
				for (lx = 0; lx < W; lx++)
				{
					inputTensor[0, ly, lx] = IN[ly * W + lx];
				}
			}
			List<NamedOnnxValue> modelInputs = new List<NamedOnnxValue>() { NamedOnnxValue.CreateFromTensor(nameLayer1, inputTensor) };
			float[] _output;
			using (var _results = session.Run(modelInputs))
			{
				_output = _results.First().AsEnumerable<float>().ToArray();
			}
			for (lz = 0; lz < six; lz++)
			{
				OUT[lz] = _output[lz];
			}
		}

		/// <summary>
		/// Puts the real plane in channel 0 and the imaginary plane in channel 1 of batch 0. When
		/// OUTCX is set, the output is read as interleaved real/imaginary pairs and split into two
		/// planes of OUT; otherwise its first W·H values are copied.
		/// </summary>
		private static void InferenceCX(InferenceSession session, string nameLayer1, int W, int H, float[] IN, ref float[] OUT, bool OUTCX=true)
		{
			int six = W * H;
			int lx, ly, lz;
			Tensor<float> inputTensor = new DenseTensor<float>(new[] { 2, W, H, 2 });
			for (ly = 0; ly < H; ly++)
			{
				for (lx = 0; lx < W; lx++)
				{
					inputTensor[0, ly, lx, 0] = IN[ly * W + lx];
				}
			}
			for (ly = 0; ly < H; ly++)
			{
				for (lx = 0; lx < W; lx++)
				{
					inputTensor[0, ly, lx, 1] = IN[six + ly * W + lx];
				}
			}
			List<NamedOnnxValue> modelInputs = new List<NamedOnnxValue>() { NamedOnnxValue.CreateFromTensor(nameLayer1, inputTensor) };
			float[] _output;
			using (var _results = session.Run(modelInputs))
			{
				_output = _results.First().AsEnumerable<float>().ToArray();
			}
			lx = 0;
            if (OUTCX)
            {
				for (lz = 0; lz < six; lz++)
				{
					OUT[lz] = _output[lx];
					lx++;
					OUT[lz + six] = _output[lx];
					lx++;
				}
			}
			else
            {
				for (lz = 0; lz < six; lz++)
				{
					OUT[lz] = _output[lz];
				}
			}
		}

		/// <summary>
		/// Rescales the first W·H values from min..max to 0..1, so values from 2 to 10 map 6 to
		/// 0.5. A flat patch is left unchanged and the method returns false, but inmin and inmax
		/// are still set.
		/// </summary>
		private static bool NormPatch(int W, int H, ref float[] IN, ref float inmin, ref float inmax)
		{
			int six = W * H;
			inmin = IN[0];
			inmax = IN[0];
			int _t;
			for (_t = 0; _t < six; _t++)
			{
				if (inmin > IN[_t])
				{
					inmin = IN[_t];
				}
				if (inmax < IN[_t])
				{
					inmax = IN[_t];
				}
			}
			float inrange = inmax - inmin;
			if (inrange <= 0)
			{
				return false;
			}
			for (_t = 0; _t < six; _t++)
			{
				IN[_t] = (IN[_t] - inmin) / inrange;
			}
			return true;
		}

		/// <summary>
		/// Bins the patch into 256 levels and clips pourc of the pixels at each end before
		/// rescaling to 0..1 with clamping. For a 64×64 patch and the default 0.005, arealim is 20,
		/// and the new minimum is the first bin where the running count reaches 20.
		/// </summary>
		private static bool NormPatchRobust(int W, int H, ref float[] IN, ref float inmin, ref float inmax, double pourc = 0.005)
		{
			int six = W * H;
			inmin = IN[0];
			inmax = IN[0];
			int _t,_i,_j;
			for (_t = 0; _t < six; _t++)
			{
				if (inmin > IN[_t])
				{
					inmin = IN[_t];
				}
				if (inmax < IN[_t])
				{
					inmax = IN[_t];
				}
			}
			float imul = 0;
			if (inmin != inmax)
			{
				imul = 255 / ((inmax - inmin));
			}
			
			if ((pourc > 0) && (inmax != inmin))
			{
				int[] hist = new int[256];
				for (_t = 0; _t < 256; _t++)
				{
					hist[_t] = 0;
				}
				float inmaxinit = inmax;
				float inmininit = inmin;
				int areasize = 0;
				_i = 0;
				_j = 0;
				int bval;
				for (_t = 0; _t < six; _t++)
				{
					bval = (int)(imul*(IN[_t] - inmin));
					if (bval < 0)
						bval = 0;
					if (bval > 255)
						bval = 255;
					hist[bval]++;
					areasize++;
				}
				if (pourc > 0)
				{
					int arealim = (int)(pourc * areasize);
					_j = -1;
					_i = 0;
					while (_i < arealim && _j < 256)
					{
						_j++;
						_i = _i + hist[_j];
					}					
					if (_j > 0)
					{
						inmin = inmininit + _j*(inmaxinit- inmininit)/255;
					}
				}

				if (pourc > 0)
				{
					int arealim = (int)(pourc * areasize);
					_j = 256;
					_i = 0;
					// Scans down from the top bin in the same way, and the bin where it stops sets
					// the upper bound.
					while (_i < arealim && _j >= 0)
					{
						_j--;
						_i = _i + hist[_j];
					}
					if (_j < 255)
					{
						inmax = inmininit + _j * (inmaxinit - inmininit) / 255;
					}
				}

				// If clipping collapses the range, the maximum is moved up one bin so the divide
				// below stays finite.
				if (inmax == inmin)
                {
					inmax = inmininit + (_j+1) * (inmaxinit - inmininit) / 255;
                }
				imul = (255/(inmax - inmin));
			}

			// A flat patch leaves imul at 0, so every value becomes 0 here.
			for (_t = 0; _t < six; _t++)
			{
				float inpatch1 = imul * (IN[_t] - inmin);
				inpatch1 = inpatch1 / 255;
				if (inpatch1 < 0)
					inpatch1 = 0;
				if (inpatch1 > 1)
					inpatch1 = 1;
				IN[_t] = inpatch1;
			}			
			return true;
		}

		/// <summary>
		/// Inverts NormPatch by mapping v to v·(max-min)+min over the first W·H values, and does
		/// nothing when the range is not positive.
		/// </summary>
		private static bool StandPatch(int W, int H, float inmin, float inmax, ref float[] IN)
		{
			int six = W * H;
			int _t;
			float inrange = inmax - inmin;
			if (inrange <= 0)
			{
				return false;
			}
			for (_t = 0; _t < six; _t++)
			{
				IN[_t] = IN[_t] * inrange + inmin;
			}
			return true;
		}

		/// <summary>
		/// Swaps entry i with one at an index from i to n-2, and applies each swap to both arrays.
		/// For the last index, Next(0) returns 0, so that entry swaps with itself.
		/// </summary>
		private static void Shuffle(ref int[] I, ref int[] I2, int n)
		{
			Random rng = new Random();
			int j;
			int tmp;
			int i;
			for (i = 0; i < n; i++)
			{
				j = rng.Next(n - i - 1);
				tmp = I[j + i];
				I[j + i] = I[i];
				I[i] = tmp;
				tmp = I2[j + i];
				I2[j + i] = I2[i];
				I2[i] = tmp;
			}
		}
	}
}
