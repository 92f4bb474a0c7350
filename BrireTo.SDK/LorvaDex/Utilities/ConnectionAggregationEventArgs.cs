/*
 * Event data for a connection change that holds the old and new connection; Type works out the
 * kind of change from which of the two is null.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class ConnectionAggregationEventArgs : EventArgs
	{
		public int Id { get; set; }

		public ILDConnection OldConnection { get; set; }

		public ILDConnection NewConnection { get; set; }

		public ConnectionAggregationType Type
		{
			get
			{
				// When both connections are null, no branch matches and the result stays
				// FoundConnection.
				ConnectionAggregationType result = ConnectionAggregationType.FoundConnection;
				if (NewConnection == null && OldConnection != null)
				{
					result = ConnectionAggregationType.LostConnection;
				}
				else if (NewConnection != null && OldConnection != null)
				{
					result = ConnectionAggregationType.ChangeConnection;
				}
				else if (NewConnection != null && OldConnection == null)
				{
					result = ConnectionAggregationType.FoundConnection;
				}
				return result;
			}
		}
	}
}
