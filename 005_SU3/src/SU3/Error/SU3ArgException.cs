using System;

namespace SU3.Error
{
    /// <summary>An argument the engine cannot work with, such as an unknown check type.</summary>
    public class SU3ArgException : ArgumentException
    {
        public SU3ArgException()
        {
        }
    }
}
