using System;
using System.Timers;
using RestSharp;

namespace Brateria.Enterprise.Common
{

	public class HttpPollerException : Exception
    {
        public HttpPollerException(string message) : base(message ?? "") { }
        public HttpPollerException(string message, Exception innerException = null) : base(message ?? "", innerException) { }
    }

	/// <summary>
	/// Polls one endpoint with one parameter. The wait doubles after each response up to
	/// maxInterval, until the summed waits reach timeToLive. Every response goes to
	/// OnPollCompleted.
	/// </summary>
	public class HttpPoller<TValue> : IDisposable where TValue : class
	{
		private System.Timers.Timer _timer;
		private RestClient _client;

		private readonly string _endpoint;
		private readonly IParameter<TValue> _requestParameters;
		private readonly int _baseInterval; // Initial polling frequency
		private readonly int _maxInterval; // Maximum polling interval in milliseconds

		public int ElapsedTime { get; set; } = 0;
		public int CurrentInterval { get; set; } = 0;
		public bool HasCompleted { get; set; } = false;


		public event Action<RestResponse> OnPollCompleted;
		private readonly int _timeToLive;

		// Constructor to initialize parameters
		public HttpPoller(RestClient client, string endpoint, IParameter<TValue> requestParameters, int baseInterval, int maxInterval, int timeToLive)
		{
			_client = client;
			_endpoint = endpoint;
			_requestParameters = requestParameters;
			_baseInterval = baseInterval;
			_maxInterval = maxInterval;
			HasCompleted = false;
			_timer = new System.Timers.Timer(_baseInterval);
			_timer.Elapsed += OnTimerElapsed;
			_timeToLive = timeToLive;
		}

		public bool _disposed = false; // To track whether Dispose has been called

		/// <summary>
		/// Called when the timer elapses to execute the poll.
		/// </summary>
		private void OnTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Elapsed fires on the thread pool. Stopping first keeps a slow request from
			// overlapping the next tick.
			_timer.Stop(); // Stop the timer to prevent overlapping calls
			if (HasCompleted) return;
			var request = new RestRequest(_endpoint)
				.AddParameter(_requestParameters.Key, _requestParameters.Value, _requestParameters.ParameterType);

			try
			{
				var response = _client.Execute(request);
				// The time-to-live check runs after the request, so the final response is still
				// delivered, with HasCompleted already true.
				if (ElapsedTime >= _timeToLive)
				{
					this.Stop();
					HasCompleted = true;
					OnPollCompleted?.Invoke(response);
					return;
				}
				OnPollCompleted?.Invoke(response);
				// ElapsedTime adds up the waits, not request durations. Example with base 1000,
				// max 8000 and TTL 20000: waits are 1000, 2000, 4000, 8000, 8000, and ElapsedTime
				// reaches 23000, so the sixth request is the last.
				ElapsedTime += CurrentInterval;
				// Increase the interval after each call, but not beyond the max interval
				CurrentInterval = Math.Min(CurrentInterval * 2, _maxInterval);
				_timer.Interval = CurrentInterval;
				_timer.Start(); // Restart the timer for the next poll
			}
			catch (Exception)
			{
				// Handlers receive a synthetic body containing the JSON string "ERROR". The timer
				// is not restarted in this branch, so no further polls run after an exception.
				var response = new RestResponse { Content = "\"ERROR\"" };
				if (ElapsedTime >= _timeToLive)
				{
					this.Stop();
					HasCompleted = true;
					OnPollCompleted?.Invoke(response);
				}
				else
				{
					OnPollCompleted?.Invoke(response);
				}
			}
		}

		/// <summary>
		/// Starts the polling process at the initial frequency.
		/// </summary>
		public void Start()
		{
			// Resets only the interval. ElapsedTime and HasCompleted keep their values from an
			// earlier run.
			CurrentInterval = _baseInterval; // Set the initial interval
			_timer.Start();
		}

		/// <summary>
		/// Stops the polling process.
		/// </summary>
		public void Stop()
		{
			_timer.Stop();
		}

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Remove the event handler to avoid memory leaks
                    if (_timer != null)
                    {
                        _timer.Elapsed -= OnTimerElapsed;
                        _timer.Dispose();
                        _timer = null;
                    }

                    // Release the RestClient reference
                    _client = null;
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // Prevent the finalizer from being called
        }
    }
}
