namespace Com.Jalsarix.KxGui.Helpers
{
    using System.Collections.Generic;

    /// <summary>
    /// Chooses the virtual-media slot for the smart card so that it does not collide with a device
    /// that is already connected.
    /// </summary>
    internal class SmartCardIndexHelper
    {
        private readonly List<VMFeatures> _vmFeatures;

        public SmartCardIndexHelper(List<VMFeatures> list)
        {
            if (list == null)
            {
                // A null list becomes an empty one, so IsSmartCardAvailable returns false rather
                // than throwing.
                _vmFeatures = new List<VMFeatures>();
            }
            else
            {
                _vmFeatures = list;
            }
        }

        public bool IsSmartCardAvailable()
        {
            return _vmFeatures.Count > 0;
        }

        public int GetSmartCardIndex(bool isLocalMSConnected, bool isCdIsoMSConnected, bool isAudioConnected, int localMSIndex, int cdIsoIndex, int audioIndex)
        {
            var vmDevicesList = _vmFeatures;
            // This sorts the list passed to the constructor in place, because no copy is made. At
            // least one entry is required; when the first slot is taken, the second is used, or the
            // first again when it is the only one.
            vmDevicesList.Sort(VMFeatures.Comparison);
           var smCardIndex = vmDevicesList[0].GetIndex();
            var fallbackIndex = vmDevicesList.Count > 1 ? vmDevicesList[1].GetIndex() : smCardIndex;

            // Only the first connected device type is checked, in the order local MS, CD/ISO,
            // audio. For example, if local MS is on slot 1 and the lowest sorted slot is 1, the
            // second slot is returned.
            if (isLocalMSConnected)
            {
                if (localMSIndex == smCardIndex)
                {
                    return fallbackIndex;
                }
                return smCardIndex;
            }

            if (isCdIsoMSConnected)
            {
                if (cdIsoIndex == smCardIndex)
                {
                    return fallbackIndex;
                }
                return smCardIndex;
            }

            if (isAudioConnected)
            {
                if (audioIndex == smCardIndex)
                {
                    return fallbackIndex;
                }
                return smCardIndex;
            }
            return smCardIndex;
        }
    }

}
