/*
 * Base for install checks, each returning a VerifyResult and passing back a version text.
 */
using SU3.Error;
using SU3.Information;

namespace SU3.Utils
{
    public abstract class Verify
    {
        public abstract VerifyResult GetResult(VerifyValue vf, ref string currentVersion);
    }
}
