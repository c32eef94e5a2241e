#region Usings
using System;
using System.Threading;
using System.Linq;
#endregion

namespace DalriMex.RestAPI
{
    /// <summary>
    /// A class to allow functions/actions to be executed with a timeout 
    /// </summary>
    public class TimedExecute
    {
        #region Private Variables
        /// <summary>
        /// The timeout after which the function times out
        /// </summary>
        private int m_timeout_ms;
        private Exception m_exception;
        private bool m_success;
        private object m_retval;
        private System.Func<object, object> m_func;
        #endregion Private Variables

        /// <summary>
        /// Creates an instance of an executable function
        /// </summary>
        /// <param name="func">A function to execute with a timeout chance</param>
        /// <param name="timeout_ms">The milliseconds to wait before timing out</param>
        public TimedExecute( System.Func<object, object> func, int timeout_ms)
        {
            this.m_func = func;
            this.m_timeout_ms = timeout_ms;
            this.m_exception = null;
            this.m_retval = null;
        }


        /// <summary>
        /// The method that will be running in a separate thread
        /// </summary>
        private void TimedExecutionThread(object arg)
        {
            try
            {
                this.m_retval = this.m_func(arg);
                this.m_success = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                Thread.ResetAbort();
                this.m_success = false;
            }
            catch (System.Exception e)
            {
                this.m_exception = e;
            }
        }

        /// <summary>
        /// Executes the initialized function
        /// </summary>
        /// <param name="parameters">The parameters to be passed to the function body</param>
        /// <returns>The return value of the function</returns>
        public object Execute(object parameters)
        {
            this.m_success = false;
            this.m_exception = null;
            Thread newThread = new Thread(new ParameterizedThreadStart(TimedExecutionThread));
            
            newThread.IsBackground = true;
            newThread.Start(parameters);
            newThread.Join(this.m_timeout_ms);

            if (this.m_success)
            {
                newThread.Abort();
                return this.m_retval;
            }
            else if (this.m_exception != null)
            {
                newThread.Abort();
                throw this.m_exception;
            }
            else
            {
                newThread.Abort();
                throw new TimedExecuteTimeoutException(this.m_timeout_ms);
            }
        }

       /// <summary>
       /// A helper method to execute a time sensitive function with additional decorators including logging and exception handling
       /// </summary>
       /// <param name="func">A function to execute with a timeout chance</param>
       /// <param name="timeout_ms">The milliseconds to wait before timing out</param>
       /// <param name="param">The parameter for the functor, whatever it may be to be passed to the functor</param>
       /// <param name="logger">An optional parameter to log what's happening to what logging level you want</param>
       /// <param name="operation">An optional identifier of the operation to be used in logging messages</param>
       /// <param name="timeOperation">A flag indicating whether to log the entire timed operation regardless of outcome</param>
       /// <returns>The result of the function/method to call as an object you are expecting to cast yourself</returns>
        public static object Helper(
            System.Func<object, object> func,
            int timeout_ms,
            object param,
            log4net.ILog logger = null,
            string operation = null,
            bool timeOperation = false)
        {
            object retval = null;
            DateTime startTime = System.DateTime.Now;

            if (logger != null)
            {
                if (string.IsNullOrEmpty(operation)) operation = "TimedExecute";
                if (timeOperation) logger.Info(string.Format("{0} will be called with timeout {1}", operation, timeout_ms));
            }

            try
            {
                TimedExecute td = new TimedExecute(func, timeout_ms);
                retval = td.Execute(param);
            }
            catch (System.Threading.ThreadAbortException)
            {
                if (logger != null) logger.Debug("!!! " + operation + "::ThreadAbortException");
                retval = null;
            }
            catch (TimedExecuteTimeoutException )
            {
                if (logger != null) logger.Debug(operation + " timed out");
                retval = null;
            }
            catch (System.Exception ex)
            {
                if (logger != null) logger.Debug(string.Format("!!! {0} {1}", operation, ex));
                retval = null;
            }
            if (timeOperation && logger != null)
                logger.Info(string.Format("{0} took {1} ms", operation, (System.DateTime.Now - startTime).TotalMilliseconds));

            return retval;
        }

        /// <summary>
        /// An exception to be thrown when an operation times out that's expected to be timed out
        /// </summary>
        [global::System.Serializable]
        public class TimedExecuteTimeoutException : System.Exception
        {
            public TimedExecuteTimeoutException(int timeout_ms) : base(string.Format("Timed out while executing function (timeout: {0} ms)", timeout_ms)) { }
        }
    }
}
