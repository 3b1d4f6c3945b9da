using System.Collections.Generic;
using System.Text;

namespace Com.Jalsarix.RcCore {
    /// <summary>
    /// Describes the list of currently active virtual media devices.
    /// </summary>
    public class VMConfigInfo : System.ICloneable {
        /// <summary>
        /// Constructor
        /// </summary>
        internal VMConfigInfo() {
            // VmConfig starts as an empty list, never null.
            this.VmConfig = new List<Config>();
        }

        /// <summary>
        /// Specifies the currently active virtual media configuration.
        /// </summary>
        public List<Config> VmConfig { private set; get; }

        /// <summary>
        /// Overrides the string conversion function for the instance.
        /// </summary>
        /// <returns>Returns a string representation of this instance.</returns>
        public override string ToString() {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("VMConfigInfo: [");
            // The closing bracket is appended together with the last entry. The check below adds
            // it when the list is empty, so the result is "VMConfigInfo: []".
            for(int i = 0; i < this.VmConfig.Count; ++i) {
                stringBuilder.Append(this.VmConfig[i].ToString() + ((i == this.VmConfig.Count - 1) ? "]" : ","));
            }
            if (this.VmConfig.Count == 0) {
                stringBuilder.Append("]");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Adds a new config to the list.
        /// </summary>
        /// <param name="cfg">The config to add.</param>
        internal void AddConfig(Config cfg) {
            this.VmConfig.Add(cfg);
        }

        /// <summary>
        /// Creates a deep copy. Each entry holds an enumeration value so there is no need to create a deep copy for the entries.
        /// </summary>
        /// <returns>The deep copy.</returns>
        public object Clone() {
            // Config is an enum, so copying the entries into a new list gives an independent copy.
            // Order and duplicates are kept.
            VMConfigInfo cfg = new VMConfigInfo();
            foreach (Config c in this.VmConfig) {
                cfg.AddConfig(c);
            }
            return cfg;
        }

        /// <summary>
        /// Defines the supported virtual media configurations.
        /// </summary>
        public enum Config {
            /// <summary>
            /// Each device type owns one bit. Disabled is the absence of all of them.
            /// </summary>
            Disabled = 0,
            CD = 0x01,
            Floppy = 0x02,
            Removable = 0x04,
            SmartCard = 0x08,
            Audio = 0x10,
            /// <summary>
            /// Combined members are bitwise ORs of the single-bit values. For example,
            /// CdAndRemovable is 0x01 | 0x04 = 0x05, and SmartCardAndCdAndRemovableAndAudio is
            /// 0x1D.
            /// </summary>
            CdAndRemovable = (CD | Removable),
            CdAndSmartcard = (CD | SmartCard),
            RemovableAndSmartcard = (Removable | SmartCard),
            CdAndRemovableAndSmartcard = (CD | Removable | SmartCard),
            CdAndAudio = (CD | Audio),
            RemovableAndAudio = (Removable | Audio),
            CdAndRemovableAndAudio = (CD | Removable | Audio),
            SmartCardAndAudio = (SmartCard | Audio),
            SmartCardAndCdAndAudio = (SmartCard | CD | Audio),
            SmartCardAndRemovableAndAudio = (SmartCard | Removable | Audio),
            SmartCardAndCdAndRemovableAndAudio = (SmartCard | CD | Removable | Audio)
        }
    }
}
