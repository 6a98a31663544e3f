/*
 * Runs a two-argument delegate under a static lock and retries on timeouts, invalid-operation
 * errors, and communication errors wrapping a WebException. Each failure is logged, collected and
 * followed by a pause. Reaching the limit throws an AggregateException holding every collected
 * failure, while any other exception escapes at once. Static fields belong to each closed generic
 * type, so different type arguments use separate locks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.Threading;

using Solvomex.Connectors.Dynamics.CRM2015;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
	class RetryRequest<T1, T2, T3> : LogBase
	{
		/// <summary>
		/// These values are read once at type initialization, and a missing key fails the
		/// initializer. WaitTime feeds Thread.Sleep, so it is in milliseconds.
		/// </summary>
		static Int32 MaxRetryLimit = Convert.ToInt32(ConfigurationManager.AppSettings["RetryLimit"].ToString());
		static Int32 WaitTime = Convert.ToInt32(ConfigurationManager.AppSettings["WaitTime"].ToString());

		/// <summary>
		/// Locking Object for thread safe execution of crm service
		/// </summary>
		static object lockExecute = new Object();

		/// <summary>
		/// Execute.
		/// </summary>
		public static object Execute(Func<T1, T2, T3> method, T1 param1, T2 param2, T3 returnObject)
		{
			lock (lockExecute)
			{
				// This object is returned as is when MaxRetryLimit is zero or less, since the loop
				// never runs.
				object returnObj = new object();
				int retryCounter = 0;
				List<Exception> exceptions = new List<Exception>();

				while (retryCounter < MaxRetryLimit)
				{
					try
					{
						returnObj = method(param1, param2);
						break;
					}

					catch (System.TimeoutException ex)
					{
                        retryCounter = HandleException(retryCounter, exceptions, ex);
                    }
 
					catch (System.InvalidOperationException ex)
					{
                        retryCounter = HandleException(retryCounter, exceptions, ex);
                    }

					catch (CommunicationException ex)
					{
						if (ex.InnerException is System.Net.WebException)
						{
                            retryCounter = HandleException(retryCounter, exceptions, ex);
                        }
						else
						{
							throw ex;
						}
					}
				}

				return returnObj;
			}
		}

		// checks whether retry limit exceeded, otherwise allows method to retry
		private static int HandleException(int retryCounter, List<Exception> exceptions, Exception ex)
		{
            Log.Error(string.Format(Messages.Instance.RetryCount, (retryCounter + 1).ToString()) + ex.ToString());
            exceptions.Add(ex);
            Thread.Sleep(WaitTime);
            retryCounter++;

            // With RetryLimit 3, the first two failures return 1 and 2 and the loop retries; the
            // third throws, so a failed call never leaves the loop normally.
            if (retryCounter == MaxRetryLimit)
            {
                throw new AggregateException(exceptions);
            }
            return retryCounter;
		}
	}
}
