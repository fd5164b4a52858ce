/*
 * Runs the install check configured on an item.
 */
using System;
using SU3.Information;

namespace SU3.Utils
{
    public class VerifyHandler
    {
        public VerifyHandler()
        {
        }

        #region Shared
        /// <summary>
        /// The factory runs first, so an unknown check type throws before the item is changed.
        /// NoVerify items get their VerifyRoot set to their own Guid text, the form that
        /// VerifyNoVerify matches against history entries.
        /// </summary>
        public VerifyResult GetResult(SU3.Information.ItemInfo item, ref string currentVersion)
        {
            // Get Verify object
            //
            Verify verify = VerifyFactory.Get(item.VerifyType);

            if (item.VerifyType == CheckType.NoVerify)
            {
                item.VerifyRoot = item.Guid.ToString();
            }

            // Get result 
            return verify.GetResult(item.Verify, ref currentVersion);
        }
        #endregion
    }
}
