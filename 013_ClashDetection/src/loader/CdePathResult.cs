/*
 * Carries an optional file result together with its CDE status and optional extra error text,
 * exposed through IHasDataOrCdeResult.
 */
using UnityEngine;
using aux;

namespace loader
{
    public struct CdePathResult : ICdeFileResult, IHasDataOrCdeResult<FileLoadResult?>
    {
        private FileLoadResult? fileRes;

        private CdeResult result;

        private string extraErrorReason;

        public CdePathResult(FileLoadResult? fileRes, CdeResult result, string extraErrorReason = null)
        {
            this.fileRes = fileRes;
            this.result = result;
            this.extraErrorReason = extraErrorReason;
        }

        /// <summary>
        /// Derives the status from the data alone: a value means SUCCESS, no value means
        /// UNKNOWN_ERROR, with no extra text either way.
        /// </summary>
        public CdePathResult(FileLoadResult? fileRes) : this(fileRes, fileRes.HasValue ? CdeResult.SUCCESS : CdeResult.UNKNOWN_ERROR)
        {

        }

        CdeResult IHasDataOrCdeResult<FileLoadResult?>.GetResult(out FileLoadResult? info)
        {
            info = fileRes;
            return result;
        }

        string IHasDataOrCdeResult<FileLoadResult?>.GetExtraErrorText()
        {
            return extraErrorReason;
        }
    }
}
