using System;
using Jalvaro.Network;

namespace Jalvaro.Network
{
	/// <summary>
	/// Represents an asyncronous procedure call revolving around a network domain.
	/// </summary>
	public class AsyncTracking : IDisposable
	{
		AsyncCompletion	_result;

		/// <summary>
		/// Gets the completion tracker section.
		/// </summary>
		/// <value>
		/// The completion tracking section.
		/// </value>
		public IAsyncCompletion Result
		{
			get
			{
				return _result;
			}
		}

		/// <summary>
		/// Private so that every instance owns a completion object.
		/// </summary>
		AsyncTracking() : base()
		{
		}

		/// <summary>
		/// Releases the resources acquired.
		/// </summary>
		public void Dispose()
		{
			// A second call does nothing. Afterwards Result is null and both Signal overloads are
			// ignored.
			if(_result!=null)
			{
				_result.Dispose();
				_result=null;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AsyncTracking"/> class.
		/// </summary>
		/// <param name="state">The state.</param>
		public AsyncTracking(object state, out IAsyncCompletion result) : base()
		{
			// The same completion is handed to the caller and kept here, so disposing this
			// instance disposes the caller's copy too.
			result=_result=new AsyncCompletion(state);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AsyncTracking"/> class.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public AsyncTracking(AsyncCallback callback) : base()
		{
			// Here the completion is reachable only through Result.
			_result=new AsyncCompletion(callback, null);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AsyncTracking"/> class.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="state">The state.</param>
		public AsyncTracking(AsyncCallback callback, object state, out IAsyncCompletion result) : base()
		{
			result=_result=new AsyncCompletion(callback, state);
		}

		/// <summary>
		/// Signals this completion section.
		/// </summary>
		/// <param name="response">The response.</param>
		public void Signal(Response response)
		{
			// Signals after Dispose are dropped.
			if(_result!=null)
				_result.Signal(response);
		}

		/// <summary>
		/// Signals this completion section.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="result">The result.</param>
		public void Signal(Response response, object result)
		{
			if(_result!=null)
				_result.Signal(response, result);
		}
	}
}
