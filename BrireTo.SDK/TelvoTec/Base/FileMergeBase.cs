using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec.Base
{
	public abstract class FileMergeBase : IFileMerge
	{
		public static int SpartanFileHeaderSize { get; set; }
		public static int SpartanBlockHeaderSize { get; set; }
		public static int SpartanBlockFooterSize { get; set; }

		/// <summary>
		/// The marshalled struct sizes are stored only while SpartanFileHeaderSize is still zero,
		/// so a non-zero value set earlier is kept.
		/// </summary>
		static FileMergeBase()
		{
			if (0 == SpartanFileHeaderSize)
			{
				SpartanFileHeaderSize = Marshal.SizeOf<FileInfoHeaderSpartan_t>(); // This is probably somewhat platform specific so cache it
				SpartanBlockHeaderSize = Marshal.SizeOf<BlockHeaderSpartan_t>(); // This is probably somewhat platform specific so cache it
				SpartanBlockFooterSize = Marshal.SizeOf<BlockFooterSpartan_t>(); // This is probably somewhat platform specific so cache it
			}
		}

		/// <summary>
		/// Merge two Spartan files together
		/// </summary>
		/// <param name="in1">Input file 1</param>
		/// <param name="in2">Input file 2</param>
		/// <param name="mergeFile">Output (merged) file</param>
		/// <returns>JSON object with log of the merge operation</returns>
		public abstract Task<JObject> MergeFiles(string in1, string in2, string mergeFile);

		/// <summary>
		/// Revert Rev D exchange rate to the original values
		/// Rev D Update 3->0, 4->1, 5->2, try to translate existing file
		/// </summary>
		/// <param name="record">Record object</param>
		/// <returns>Task object to make it awaitable</returns>
		public virtual Task RevertExchangeRateAdjustment(ISpartanRecord record)
		{
			// If MeasSettings is a struct this is a copy, so it is written back at the end.
			var meas = record.MeasSettings;
			int tmp = (int)meas.Dos1ExchangeRate;
			// Only values of 3 or more are shifted down by 3, for example 3 becomes 0 and 5
			// becomes 2; lower values are left as they are.
			if (tmp >= 3)
			{
				meas.Dos1ExchangeRate = (ExchangeRateId_t)(tmp - 3);
			}

			tmp = (int)meas.Dos2ExchangeRate;
			if (tmp >= 3)
			{
				meas.Dos2ExchangeRate = (ExchangeRateId_t)(tmp - 3);
			}

			tmp = (int)meas.Dos3ExchangeRate;
			if (tmp >= 3)
			{
				meas.Dos3ExchangeRate = (ExchangeRateId_t)((int)meas.Dos3ExchangeRate - 3);
			}

			tmp = (int)meas.Dos4ExchangeRate;
			if (tmp >= 3)
			{
				meas.Dos4ExchangeRate = (ExchangeRateId_t)((int)meas.Dos4ExchangeRate - 3);
			}

			record.MeasSettings = meas;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Ensure the files can be merged
		/// </summary>
		/// <param name="record1">File 1 record</param>
		/// <param name="record2">File 2 record</param>
		/// <returns>Validity of compatibility and an explanation</returns>
		public abstract (bool result, string issue) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2);
	}
}
