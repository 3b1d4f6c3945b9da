using System;
using System.Collections.Generic;

namespace Com.Jalsarix.KxGui.Helpers
{
    /// <summary>
    /// Helper class to find out the indexes and id to connect target / audio device.
    /// </summary>
    internal class AudioIndexHelper
    {
        /// <summary>
        /// Shared with the caller's list, so the sort in GetAudioIndex reorders that list too.
        /// </summary>
        private readonly List<VMFeatures> _vmFeatures;
        
        public AudioIndexHelper(List<VMFeatures> list)
        {
            // A null list becomes an empty one so IsAudioAvailable returns false and does not
            // throw.
            if (list == null)
            {
                this._vmFeatures = new List<VMFeatures>();
            }
            else
            {
                this._vmFeatures = list;
            }
        }

        public bool IsAudioAvailable()
        {
            return _vmFeatures.Count > 0;
        }

        /// <summary>
        /// Gets the index of the audio index.
        /// </summary>
        /// <param name="isLocalMSConnected">if set to <c>true</c> [is local MS connected].</param>
        /// <param name="isCdIsoMSConnected">if set to <c>true</c> [is cd iso MS connected].</param>
        /// <param name="isSmartCardConnected">if set to <c>true</c> [is smart card connected].</param>
        /// <param name="localMSIndex">Index of the local MS.</param>
        /// <param name="cdIsoIndex">Index of the cd iso.</param>
        /// <param name="smartCardIndex">Index of the smart card.</param>
        public int GetAudioIndex(bool isLocalMSConnected, bool isCdIsoMSConnected, bool isSmartCardConnected, int localMSIndex, int cdIsoIndex, int smartCardIndex)
        {
            // Important: Make sure with local storage index from card reader for audo index. 
            List<VMFeatures> vmFeatures = _vmFeatures;
            // After the sort, the first feature gives the preferred audio slot and the second is
            // the fallback, or the first again when it is the only one; an empty list throws here.
            vmFeatures.Sort(VMFeatures.Comparison);
            int audioIndex = vmFeatures[0].GetIndex();
            int fallbackIndex = vmFeatures.Count > 1 ? vmFeatures[1].GetIndex() : audioIndex;
            
            // Only the first connected device in the order local storage, CD/ISO, smart card is
            // checked; a clash with a later one is not seen.
            if (isLocalMSConnected)
            {
                return localMSIndex == audioIndex ? fallbackIndex : audioIndex;
            }
            else if (isCdIsoMSConnected)
            {
                return cdIsoIndex == audioIndex ? fallbackIndex : audioIndex;
            }
            else if (isSmartCardConnected)
            {
                return smartCardIndex == audioIndex ? fallbackIndex : audioIndex;
            }
            return audioIndex;
        }
    }
}
