/*
 * Holds one disposable element; setting a new element disposes the old one, and Dispose disposes
 * the current one.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class DisposeOnSetDisposible<T> : IDisposable where T : IDisposable
	{
		private T _element;

		public T Element
		{
			get
			{
				return _element;
			}
			set
			{
				// Assigning an equal value does nothing, so the held element is not disposed.
				if (!object.Equals(_element, value))
				{
					if (_element != null)
					{
						_element.Dispose();
					}
					_element = value;
				}
			}
		}

		public void Dispose()
		{
			// Disposes the element and clears it.
			if (_element != null)
			{
				_element.Dispose();
				_element = default(T);
			}
		}
	}
}
