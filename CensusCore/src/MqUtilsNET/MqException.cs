using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MqUtilsNET
{
    public static class MqException
    {
        /// <summary>
        /// Gives an exception that carries ex as its InnerException and whose message says which method wrapped it.
        /// An exception that is already a wrapped one is given back as it is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Exception Wrap(Exception ex)
        {
            if (ex == null || ex is MqWrappedException)
            {
                return ex;
            }

            string sWhere = "an unknown method";
            StackFrame oFrame = new StackFrame(1, false);
            MethodBase oMethod = oFrame.GetMethod();
            if (oMethod != null)
            {
                sWhere = (oMethod.DeclaringType == null ? "" : oMethod.DeclaringType.FullName + ".") + oMethod.Name;
            }
            return new MqWrappedException("Error caught in " + sWhere + ": " + ex.Message, ex);
        }

        private class MqWrappedException : Exception
        {
            public MqWrappedException(string sMessage, Exception inner) : base(sMessage, inner)
            {
            }
        }
    }
}
