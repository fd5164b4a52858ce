/*
 * Maps a CheckType to a new instance of the matching Verify subclass.
 */
using SU3.Information;
using SU3.Error;

namespace SU3.Utils
{
    public static class VerifyFactory
    {
        /// <summary>
        /// Each call returns a new object, and none of the verifier classes has fields kept between
        /// calls. UNKNOWN, and any value not listed, throws SU3ArgException, so a null is never
        /// returned.
        /// </summary>
        public static Verify Get(CheckType c)
        {
            Verify retVal = null;

            switch (c)
            {
                case CheckType.DrvVer:
                    retVal = new VerifyDrvVer();
                    break;
                case CheckType.FileExist:
                    retVal = new VerifyFileExist();
                    break;
                case CheckType.FileVer:
                    retVal = new VerifyFileVer();
                    break;
                case CheckType.HWExist:
                    retVal = new VerifyHWExist();
                    break;
                case CheckType.NoVerify:
                    retVal = new VerifyNoVerify();
                    break;
                case CheckType.RegVer:
                    retVal = new VerifyRegVer();
                    break;
                case CheckType.UWAID:
                    retVal = new VerifyUWAID();
                    break;
                case CheckType.UNKNOWN:
                default:
                    throw new SU3ArgException();
            }

            return retVal;
        }
    }
}
