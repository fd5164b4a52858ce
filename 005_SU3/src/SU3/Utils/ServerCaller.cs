/*
 * Runs a delegate with retries, turning each exception into a logged warning and a short pause
 * before the next attempt.
 */
using System;
using SU3.Data;

namespace SU3.Utils
{
    // Call function "f" passed. 
    // Retries up to ServerInterface.MAX_RETRY times on exceptions
    public class ServerCaller<T> // with return
    {
        public T CallSvrIf(Func<T> f)
        {
            // f runs at most MAX_RETRY + 1 times (4 times when MAX_RETRY is 3), and the first call
            // that does not throw ends the loop. If every call throws, default(T) is returned
            // instead of an exception.
            T err = default(T);
            for (int retry = 0; retry <= ServerInterface.MAX_RETRY; retry++)
            {
                try
                {
                    err = f();
                }
                catch (Exception e)
                {
                    var className = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
                    var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                    Serilog.Log.Warning(className + ">" + methodName + " : " + e.Message);
                    Serilog.Log.Verbose(e.StackTrace);
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                break;
            }
            return err;
        }
    }
}
