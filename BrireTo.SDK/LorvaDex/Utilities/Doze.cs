/*
 * Blocks the calling thread for timeMs milliseconds by waiting on Task.Delay.
 */
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public static class Doze
	{
		public static void Delay(int timeMs)
		{
			Task.Delay(timeMs).Wait();
		}
	}
}
