/*
 * Finds impulsive sound events in the audio of an SlmRecord and turns each into a peak level, an
 * SEL, a 5–95 % energy duration and an mtf value, which are appended to the record's results and
 * summary. ProcessMarineMammalsSoundRecords turns the settings into linear levels and sample
 * counts held in instance fields. It then streams each audio record through
 * ProcessMarineMammalsSoundRecord, which runs a per-sample trigger and re-arm state machine over a
 * 15-second ring buffer and hands each closed window to ProcessTheEvent. GetMethod decides
 * beforehand whether processing may run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDStrings.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class MarineMammalsProtection
	{
		/// <summary>
		/// Fixed-size ring of recent values. Push overwrites the oldest slot once the ring is full,
		/// and reads begin wherever SetPopIndex puts the read position.
		/// </summary>
		private class MMCircularBuffer<T>
		{
			private T[] buffer;

			private int nextPushIndex;

			private int nextPopIndex;

			public int Length { get; }

			public MMCircularBuffer(int length)
			{
				buffer = new T[length];
				nextPushIndex = 0;
				nextPopIndex = -1;
				Length = length;
			}

			public void Push(T o)
			{
				buffer[nextPushIndex] = o;
				nextPushIndex = (nextPushIndex + 1) % buffer.Length;
				if (nextPopIndex == nextPushIndex)
				{
					nextPopIndex++;
				}
			}

			public T Pop()
			{
				T result = default(T);
				// A read position equal to the write position yields default(T), and the read
				// position still advances and wraps.
				if (nextPopIndex != nextPushIndex)
				{
					result = buffer[nextPopIndex];
				}
				nextPopIndex = (nextPopIndex + 1) % buffer.Length;
				return result;
			}

			/// <summary>
			/// Reads the newest value by pointing the read position one slot behind the write
			/// position, then restores the saved read position so reads in progress are not
			/// disturbed.
			/// </summary>
			public T PeekLastValuePushed()
			{
				T result = default(T);
				int savedPopIndex = nextPopIndex;
				nextPopIndex = ((nextPushIndex - 1 >= 0) ? (nextPushIndex - 1) : (buffer.Length - 1));
				SetPopIndex(nextPushIndex - 1);
				if (nextPopIndex != nextPushIndex)
				{
					result = buffer[nextPopIndex];
				}
				nextPopIndex = savedPopIndex;
				return result;
			}

			public int LastPushIndex()
			{
				return nextPushIndex - 1;
			}

			public void SetPopIndex(int index)
			{
				// Wraps by remainder: with Length 10, index 12 becomes 2.
				nextPopIndex = index % buffer.Length;
			}
		}

		/// <summary>
		/// May be null. ProcessMarineMammalsSoundRecords then uses the GalneRo defaults, and
		/// GetMethod treats the protection option as off.
		/// </summary>
		private IPersistenceManager _cache;

		private readonly IAudioStreamFactory _factory;

		private readonly ILogFile _log;

		private int _samples15seconds;

		private double _rawEventTriggerLevel;

		/// <summary>
		/// Level 40 dB under the trigger. A running event that drops below it enters the
		/// below-threshold state.
		/// </summary>
		private double _rawTriggerMinus40dB;

		private double _rawFishSELThreshold;

		private int _sampleRate;

		/// <summary>
		/// An event window holds _prePeakSamples + _postPeakSamples + 1 samples. It closes once
		/// more than _postPeakSamples samples follow the last qualifying peak.
		/// </summary>
		private int _prePeakSamples;

		private int _postPeakSamples;

		public static bool CancelProcessing { get; set; }

		public ProcessingType ProcessingMethod { get; set; }

		/// <summary>
		/// These properties expose the working fields. ProcessMarineMammalsSoundRecords overwrites
		/// them, the sample counts only when the record has audio; a direct
		/// ProcessMarineMammalsSoundRecord call uses whatever they hold.
		/// </summary>
		public double RawEventTriggerLevel
		{
			get
			{
				return _rawEventTriggerLevel;
			}
			set
			{
				_rawEventTriggerLevel = value;
			}
		}

		public double RawTriggerMinus40dB
		{
			get
			{
				return _rawTriggerMinus40dB;
			}
			set
			{
				_rawTriggerMinus40dB = value;
			}
		}

		public double RawFishSELThreshold
		{
			get
			{
				return _rawFishSELThreshold;
			}
			set
			{
				_rawFishSELThreshold = value;
			}
		}

		public int Samples15seconds
		{
			get
			{
				return _samples15seconds;
			}
			set
			{
				_samples15seconds = value;
			}
		}

		public int PrePeakSamples
		{
			get
			{
				return _prePeakSamples;
			}
			set
			{
				_prePeakSamples = value;
			}
		}

		public int PostPeakSamples
		{
			get
			{
				return _postPeakSamples;
			}
			set
			{
				_postPeakSamples = value;
			}
		}

		private readonly string _cr = Environment.NewLine ?? "";

		public MarineMammalsProtection(IPersistenceManager options, IAudioStreamFactory factory, ILogProvider logProvider)
		{
			_cache = options;
			_factory = factory;
			_log = logProvider.GetLog(LogType.MarineMammals);
		}

		/// <summary>
		/// Runs only for ExtractEvents. It ensures the record's summary and result list exist,
		/// converts the settings, then processes each audio record in order, numbered from 1.
		/// </summary>
		public void ProcessMarineMammalsSoundRecords(SlmRecord rec, ProcessingType method)
		{
			if (method != ProcessingType.ExtractEvents)
			{
				return;
			}
			int triggerLevel = _cache?.Get<int>("Options", "MarineMammalsEventTriggerLevel", GalneRo.MarineMammalsEventTriggerLevel) ?? GalneRo.MarineMammalsEventTriggerLevel;
			int prePeakTime = _cache?.Get<int>("Options", "MarineMammalsPrePeakTime", GalneRo.MarineMammalsPrePeakTime) ?? GalneRo.MarineMammalsPrePeakTime;
			int postPeakTime = _cache?.Get<int>("Options", "MarineMammalsPostPeakTime", GalneRo.MarineMammalsPostPeakTime) ?? GalneRo.MarineMammalsPostPeakTime;
			int audioRecNum = 1;
			// Existing results are kept and added to, so a second run on the same record appends
			// its events again.
			if (rec.MarineMammalsSummary == null)
			{
				rec.MarineMammalsSummary = new MarineMammalsSummaryData();
				rec.MarineMammalsSummary.Count = 0;
			}
			if (rec.MarineMammalsResults == null)
			{
				rec.MarineMammalsResults = new List<MarineMammalsData>();
			}
			double meterAudioCalConstant = GetMeterAudioCalConstant(rec);
			// Sample-based sizes come from the first audio record and apply to all records; with
			// no audio the earlier values stay. Example: 100 ms at 48000 Hz gives 0.1 × 48000 =
			// 4800 samples.
			if (rec.SessionLog.AudioData.Count > 0)
			{
				SoundRecord soundRecord = rec.SessionLog.AudioData[0];
				_samples15seconds = 15 * soundRecord.SampleRate;
				_sampleRate = soundRecord.SampleRate;
				_prePeakSamples = (int)((double)prePeakTime / 1000.0 * (double)_sampleRate);
				_postPeakSamples = (int)((double)postPeakTime / 1000.0 * (double)_sampleRate);
			}
			// dB to linear amplitude. For example, 185 dB gives sqrt(10^18.5).
			_rawEventTriggerLevel = Math.Sqrt(Math.Pow(10.0, triggerLevel / 10.0));
			_rawTriggerMinus40dB = Math.Sqrt(Math.Pow(10.0, (triggerLevel - 40) / 10.0));
			_rawFishSELThreshold = Math.Sqrt(Math.Pow(10.0, GalneRo.FishSELThreshold / 10.0));
			foreach (SoundRecord audioDatum in rec.SessionLog.AudioData)
			{
				ProcessMarineMammalsSoundRecord(rec, audioDatum, meterAudioCalConstant, audioRecNum);
				audioRecNum++;
			}
			rec.MarineMammalsSummary.EventTriggerLevel = triggerLevel;
			rec.MarineMammalsSummary.PrePeakTime = prePeakTime;
			rec.MarineMammalsSummary.PostPeakTime = postPeakTime;
		}

		/// <summary>
		/// Each call builds a new ring, so events never span two recordings. sampleCount restarts
		/// at 0, so event times are relative to this recording's start.
		/// </summary>
		public void ProcessMarineMammalsSoundRecord(SlmRecord rec, SoundRecord soundRec, double audioCalFactor, int audioRecNum)
		{
			bool compressed = false;
			bool done = false;
			MMCircularBuffer<double> dataBuffer = new MMCircularBuffer<double>(_samples15seconds);
			int beginIndex = 0;
			int peakIndex = 0;
			bool triggered = false;
			bool belowThreshold = false;
			double peak = 0.0;
			int postPeakCount = 0;
			IAudioStream source = GetSourceFromAudioFile(soundRec, ref compressed);
			// A recording whose audio cannot be had gives no events.
			if (source == null)
			{
				return;
			}
			double sample = 0.0;
			int sampleSize = source.SampleSize;
			int remaining = (int)source.Length;
			int sampleCount = 0;
			while (!done)
			{
				try
				{
					int chunkSize = ((remaining >= 320000) ? 320000 : remaining);
					byte[] chunk = new byte[chunkSize];
					source.Read(chunk, 0, chunkSize);
					remaining -= chunkSize;
					int samplesInChunk = chunk.Length / sampleSize;
					for (int i = 0; i < samplesInChunk; i++)
					{
						if (compressed)
						{
							sample = 32768f * BitConverter.ToSingle(chunk, i * sampleSize);
						}
						else
						{
							sample = BitConverter.ToInt16(chunk, i * sampleSize);
						}
						// Comparisons below use the calibrated magnitude, with the sign discarded.
						sample = Math.Abs(sample) * audioCalFactor;
						try
						{
							dataBuffer.Push(sample);
							sampleCount++;
							// States: idle until a sample reaches the trigger, then triggered with
							// peak tracking, then below-threshold after a sample falls under the
							// re-arm level.
							if (sample >= _rawEventTriggerLevel)
							{
								triggered = true;
							}
							if (triggered && !belowThreshold)
							{
								// A new peak restarts the count, so the event closes only after
								// _postPeakSamples + 1 samples with no higher value.
								if (sample > peak)
								{
									peak = sample;
									peakIndex = dataBuffer.LastPushIndex();
									// The window start is peakIndex minus the pre-peak length,
									// wrapped back into the ring when it falls before slot zero.
									// It follows each new peak, so an event that never falls
									// under the re-arm level still has its window.
									beginIndex = ((peakIndex - _prePeakSamples >= 0) ? (peakIndex - _prePeakSamples) : (dataBuffer.Length + (peakIndex - _prePeakSamples) - 1));
									postPeakCount = 0;
								}
								else
								{
									postPeakCount++;
								}
								if (sample < _rawTriggerMinus40dB)
								{
									belowThreshold = true;
								}
							}
							else if (belowThreshold)
							{
								// In this state a higher sample still raises the reported peak. It
								// no longer moves beginIndex or resets the count, so every sample
								// brings closing nearer.
								if (sample > peak)
								{
									peak = sample;
								}
								postPeakCount++;
							}
							// Example: 100 ms and 500 ms at 48000 Hz give a window of 4800 + 24000
							// + 1 = 28801 samples, which must fit in the 15-second ring. All state
							// then resets for the next trigger.
							if (postPeakCount > _postPeakSamples)
							{
								int len = _prePeakSamples + _postPeakSamples + 1;
								ProcessTheEvent(rec, dataBuffer, beginIndex, soundRec.SampleRate, peak, _rawFishSELThreshold, sampleCount, len, audioRecNum);
								peak = 0.0;
								peakIndex = 0;
								triggered = false;
								belowThreshold = false;
								beginIndex = 0;
								postPeakCount = 0;
							}
						}
						catch (Exception ex)
						{
							_log.Error(ex, LogLevel.Error);
						}
					}
					// Loop ends when all bytes are consumed, or below when a read fails.
					done = remaining <= 0;
				}
				catch (Exception ex2)
				{
					// A failed chunk read is logged and ends this recording; events already closed
					// stay in the record.
					_log.Error(ex2, LogLevel.Error);
					done = true;
				}
			}
		}

		/// <summary>
		/// Returns null when there is no factory or when GetStream throws (logged); callers treat
		/// null as no audio.
		/// </summary>
		private IAudioStream GetSourceFromAudioFile(SoundRecord soundRec, ref bool compressed)
		{
			IAudioStream result = null;
			if (_factory != null)
			{
				try
				{
					result = _factory.GetStream(soundRec.DataStream);
				}
				catch (Exception ex)
				{
					_log.Error(ex, LogLevel.Error);
				}
			}
			return result;
		}

		/// <summary>
		/// cumulative holds running sums of the squared window samples, so the 5 % and 95 % energy
		/// points come from a search over a rising array. Peak becomes 10·log10(peak²), so 1000
		/// gives 60. SEL is 10·log10(dt × total), and duration is the time between the two points,
		/// rounded to 4 decimals.
		/// </summary>
		private static void ProcessTheEvent(SlmRecord rec, MMCircularBuffer<double> dataBuffer, int beginIndex, int sampleRate, double peak, double rawFishSELThreshold, int sampleCnt, int len, int recNum)
		{
			double sel = 0.0;
			double duration = 0.0;
			double target95 = 0.0;
			double total = 0.0;
			double dt = 1.0 / (double)sampleRate;
			double[] cumulative = new double[len];
			dataBuffer.SetPopIndex(beginIndex);
			cumulative[0] = Math.Pow(dataBuffer.Pop(), 2.0);
			for (int i = 1; i < len; i++)
			{
				cumulative[i] = Math.Pow(dataBuffer.Pop(), 2.0) + cumulative[i - 1];
			}
			total = cumulative[cumulative.Length - 1];
			double target5 = total * 0.05;
			target95 = total * 0.95;
			int index5 = FindIndexOfPercentSEL(target5, cumulative, true);
			int index95 = FindIndexOfPercentSEL(target95, cumulative, fivePercent: false);
			peak = 10.0 * Math.Log10(peak * peak);
			sel = 10.0 * Math.Log10(dt * total);
			// Example at 48000 Hz: indices 480 and 4800 give 0.09 s, and mtf = SEL −
			// 10·log10(0.09) ≈ SEL + 10.46.
			duration = dt * (double)index95 - dt * (double)index5;
			duration = Math.Round(duration, 4);
			double mtf = sel - 10.0 * Math.Log10(duration);
			rec.MarineMammalsSummary.MammalSelSummation += SlmConvert.ToLinearSquared((float)sel);
			// The fish total takes only events whose SEL in dB exceeds GalneRo.FishSELThreshold.
			if (sel > GalneRo.FishSELThreshold)
			{
				rec.MarineMammalsSummary.FishSelSummation += SlmConvert.ToLinearSquared((float)sel);
			}
			// Start time in seconds within the recording: the samples seen at closing minus the
			// window length, times dt.
			MarineMammalsData item = new MarineMammalsData(mtf, sel, peak, duration, (double)(sampleCnt - len) * dt, recNum);
			rec.MarineMammalsResults.Add(item);
			rec.MarineMammalsSummary.Count++;
		}

		/// <summary>
		/// Finds the largest absolute sample of a whole recording and returns calibrated samples
		/// from 0.1 s before it to 0.5 s after it; peak receives that magnitude times calFactor.
		/// Example at 48000 Hz with the peak at sample 10000: start 5200, end 34000.
		/// </summary>
		public double[] LoadSingleEventSoundRecIntoArray(SoundRecord soundRec, double calFactor, out double peak)
		{
			bool compressed = false;
			IAudioStream source = GetSourceFromAudioFile(soundRec, ref compressed);
			byte[] bytes = null;
			if (source != null)
			{
				bytes = new byte[source.Length];
				source.Read(bytes, 0, (int)source.Length);
			}
			else
			{
				// Without its audio the record gives no samples and no peak.
				peak = 0.0;
				return new double[0];
			}
			double[] samples = new double[bytes.Length / source.SampleSize];
			int peakIndex = 0;
			double maxValue = 0.0;
			for (int i = 0; i < bytes.Length / source.SampleSize; i++)
			{
				if (compressed)
				{
					samples[i] = 32768f * BitConverter.ToSingle(bytes, i * source.SampleSize);
				}
				else
				{
					samples[i] = BitConverter.ToInt16(bytes, i * source.SampleSize);
				}
				try
				{
					if (Math.Abs(samples[i]) > maxValue)
					{
						maxValue = Math.Abs(samples[i]);
						peakIndex = i;
					}
				}
				catch (Exception ex)
				{
					_log.Error(ex, LogLevel.Error);
				}
			}
			int sampleRate = soundRec.SampleRate;
			int tenthSecond = (int)(0.1 * (double)sampleRate);
			int preSamples = tenthSecond;
			int postSamples = 5 * tenthSecond;
			// Clamped at 0 and at the sample count, so a peak near either edge gives a shorter
			// window.
			int start = ((peakIndex - preSamples > 0) ? (peakIndex - preSamples) : 0);
			int end = ((peakIndex + postSamples <= samples.Length) ? (peakIndex + postSamples) : samples.Length);
			double[] result = new double[end - start + 1];
			int pos = 0;
			for (int j = start; j < end; j++)
			{
				result[pos++] = samples[j] * calFactor;
			}
			_log.Write(LogLevel.Info, $"    Buffer Length: {result.Length}", LogOutputType.LogFile);
			peak = maxValue * calFactor;
			return result;
		}

		/// <summary>
		/// Gives the same figures as ProcessTheEvent for an array holding one event, with dt the
		/// sample period, but duration is not rounded and nothing is stored. The array needs at
		/// least one element, since cumulative[0] is written first.
		/// </summary>
		public static (double mtf, double sel, double peak, double pk_Dur) ProcessMarineMammalsSingleEventSoundRecords(double[] soundRecArray, double dt, double peak)
		{
			double sel = 0.0;
			double duration = 0.0;
			double target95 = 0.0;
			double total = 0.0;
			double[] cumulative = new double[soundRecArray.Length];
			cumulative[0] = Math.Pow(soundRecArray[0], 2.0);
			for (int i = 1; i < cumulative.Length; i++)
			{
				cumulative[i] = Math.Pow(soundRecArray[i], 2.0) + cumulative[i - 1];
			}
			total = cumulative[cumulative.Length - 1];
			double target5 = total * 0.05;
			target95 = total * 0.95;
			int index5 = FindIndexOfPercentSEL(target5, cumulative, true);
			int index95 = FindIndexOfPercentSEL(target95, cumulative, fivePercent: false);
			peak = 10.0 * Math.Log10(peak * peak);
			sel = 10.0 * Math.Log10(dt * total);
			duration = dt * (double)index95 - dt * (double)index5;
			return (mtf: sel - 10.0 * Math.Log10(duration), sel: sel, peak: peak, pk_Dur: duration);
		}

		/// <summary>
		/// Stores and returns ProcessingMethod. Non-SLM records and a switched-off
		/// UnderwaterMammalProtection option give NotEnabled silently; otherwise the firmware, the
		/// purchased-and-enabled Events option and a snapshot setting are checked.
		/// </summary>
		public ProcessingType GetMethod(ISlmRecord rec, bool quietly = false)
		{
			ProcessingMethod = ProcessingType.NotEnabled;
			if (rec.Mode != InstrumentMode.Slm)
			{
				return ProcessingMethod;
			}
			if (!(_cache?.Get<bool>("Options", "UnderwaterMammalProtection", false) ?? false))
			{
				return ProcessingMethod;
			}
			string cr = Environment.NewLine;
			PurchasedOption purchased = (PurchasedOption)rec.PurOptions;
			PurchasedOption enabledOptions = (PurchasedOption)rec.UserProperties.OptionsMask.data;
			bool hasEventsOption = purchased.HasFlag(PurchasedOption.Events) && enabledOptions.HasFlag(PurchasedOption.Events);
			bool extractAllEvents = true;
			bool firmwareOk = rec.FwVersion.VersionGreaterOrEqualTo(4u, 6u, 3u, 202u);
			bool snapshotEnabled = rec.MeasSnapShotEnable || rec.EnableExceedAudioSnapshot;
			// CancelProcessing also blocks processing. When it is the only cause, the message has
			// no bullet.
			if (firmwareOk && hasEventsOption && snapshotEnabled && !CancelProcessing)
			{
				if (extractAllEvents)
				{
					ProcessingMethod = ProcessingType.ExtractEvents;
				}
				else if (rec.MeasSnapShotEnable)
				{
					ProcessingMethod = ProcessingType.ExtractEvents;
				}
				else if (rec.EnableExceedAudioSnapshot)
				{
					ProcessingMethod = ProcessingType.SingleStrikeEvents;
				}
			}
			else
			{
				string message = Resources.GIDS_marineMammalsNotAvailable ?? "";
				if (!firmwareOk)
				{
					message = message + cr + cr + "  • " + Resources.GIDS_marineMammalsFirmwareTooOld;
				}
				if (!hasEventsOption)
				{
					message = message + cr + cr + "  • " + Resources.GIDS_marineMammalsMustHaveELAOption;
				}
				if (!snapshotEnabled)
				{
					message = message + cr + cr + "  • " + Resources.GIDS_marineMammalsMustEnableSaveMeasSound;
					message = message + cr + "      ◦ " + Resources.GIDS_marineMammalsSetSnapshotTime;
				}
				message += cr;
				// The dialog task is not awaited, so GetMethod returns before the user closes it;
				// with quietly set, the message is logged instead.
				if (!quietly)
				{
					Task task = DialogService.InvokeDialog(new MessageDialogViewModel
					{
						Button = LDMessageBoxButton.OK,
						Title = (Resources.GIDS_marineMammalsInvalidFile ?? ""),
						Message = message
					}, null);
					task.SafeFireAndForget(false, null);
				}
				else
				{
					_log.Write(LogLevel.Info, message, LogOutputType.LogFile);
				}
			}
			return ProcessingMethod;
		}

		/// <summary>
		/// Binary search over a non-decreasing array. The 5 % branch returns the first index whose
		/// value reaches target; the other returns the last index whose value does not pass it.
		/// Example with [1, 5, 9, 10, 12]: target 6 (fivePercent) gives 2, and 9.5 gives 2. It
		/// returns 0 when no match is found, including for arrays of fewer than three elements.
		/// </summary>
		public static int FindIndexOfPercentSEL(double target, double[] array, bool fivePercent)
		{
			int low = 0;
			int high = array.Length - 1;
			int mid = 0;
			int result = 0;
			while (high - low >= 2)
			{
				mid = (high - low) / 2 + low;
				if (fivePercent)
				{
					if (target > array[mid - 1] && target <= array[mid])
					{
						result = mid;
						break;
					}
					if (target == array[mid - 1])
					{
						result = mid - 1;
						break;
					}
				}
				else
				{
					if (target >= array[mid - 1] && target < array[mid])
					{
						result = mid - 1;
						break;
					}
					if (target == array[mid])
					{
						result = mid;
						break;
					}
				}
				if (target < array[mid])
				{
					high = mid;
				}
				else
				{
					low = mid;
				}
			}
			return result;
		}

		/// <summary>
		/// Writes a whole recording's uncalibrated samples through WriteBuffer; with no stream
		/// nothing is written.
		/// </summary>
		public void WriteAudioDataToFile(SoundRecord soundRec)
		{
			bool compressed = false;
			IAudioStream source = GetSourceFromAudioFile(soundRec, ref compressed);
			byte[] bytes = null;
			if (source != null)
			{
				bytes = new byte[source.Length];
				source.Read(bytes, 0, (int)source.Length);
				double[] samples = new double[bytes.Length / source.SampleSize];
				double maxValue = 0.0;
				for (int i = 0; i < bytes.Length / source.SampleSize; i++)
				{
					if (compressed)
					{
						samples[i] = 32768f * BitConverter.ToSingle(bytes, i * source.SampleSize);
					}
					else
					{
						samples[i] = BitConverter.ToInt16(bytes, i * source.SampleSize);
					}
					try
					{
						if (Math.Abs(samples[i]) > maxValue)
						{
							maxValue = Math.Abs(samples[i]);
						}
					}
					catch (Exception ex)
					{
						_log.Error(ex, LogLevel.Error);
					}
				}
				WriteBuffer(samples);
			}
		}

		/// <summary>
		/// Returns zero for anything other than an SlmRecord. Otherwise the result is a product of
		/// square roots of system calibration values, divided by 10^(offset/20). The range factor
		/// applies only when SRRange is 0, and the gain factor only when SlmGain is 1.
		/// </summary>
		public float GetMeterAudioCalConstant(ILDRecord rec)
		{
			float calConstant = 0f;
			if (rec is SlmRecord slmRecord)
			{
				ushort range = (ushort)slmRecord.MeasProperties.SRRange.data;
				ushort gain = (ushort)slmRecord.MeasProperties.SlmGain.data;
				float calibrationOffset = slmRecord.GetPreCalData(true).CalibrationOffset;
				double baseFactor = Math.Sqrt(1.42825E-07f);
				double voltageFactor = Math.Sqrt(slmRecord.SysProperties.VoltageCalibration);
				double offsetFactor = Math.Pow(10.0, calibrationOffset / 20f);
				double rangeFactor = ((range == 0) ? Math.Sqrt(slmRecord.SysProperties.ObaLowRangeCalibration * 0.00086442308f) : 1.0);
				double gainFactor = ((gain == 1) ? Math.Sqrt(slmRecord.SysProperties.GainCalibration * 0.01f) : 1.0);
				calConstant = (float)(baseFactor * voltageFactor / offsetFactor * rangeFactor * gainFactor) * 65536f;
			}
			return calConstant;
		}

		/// <summary>
		/// Writes one value per line to Wav.txt under the application data folder. File.Create
		/// replaces any earlier file, so only the latest buffer remains; errors are logged.
		/// </summary>
		public void WriteBuffer(double[] buffer)
		{
			try
			{
				string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PCB Lornetro", "Marine Mammals", "Wav.txt");
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				System.IO.FileStream fileStream = System.IO.File.Create(path);
				System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream);
				for (int i = 0; i < buffer.Length; i++)
				{
					streamWriter.WriteLine(buffer[i]);
				}
				streamWriter.Flush();
				fileStream.Flush();
				fileStream.Close();
			}
			catch (Exception ex)
			{
				_log.Error(ex, LogLevel.Error);
			}
		}
	}
}
