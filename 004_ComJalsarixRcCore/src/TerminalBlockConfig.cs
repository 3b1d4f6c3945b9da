using System;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Configuration data for a terminal block output.
    /// </summary>
    public class TerminalBlockConfig
    {
        /// <summary>Determines for which action the output shall be enabled.</summary>
        public enum ActionType
        {
            /// <summary>Enable the output if the output is set to on.</summary>
            ON = 0,
            /// <summary>Enable the output if the output is set to off.</summary>
            OFF = 1,
            /// <summary>Enable the output if the output state is set to blink.</summary>
            BLINK = 2,
            /// <summary>Enable the output if the output state is set to pulse.</summary>
            PULSE = 3,
            /// <summary>Enable the output if a KVM port is scanning.</summary>
            KVM_STATUS = 4
        }

        /// <summary>Terminal block output is enabled.</summary>
        public bool Enabled { get; set; }
        /// <summary>Action for which the terminal block output is enabled.</summary>
        public ActionType Action { get; set; }
        /// <summary>Time in which the terminal block output shall blink in case the output is set to blink.</summary>
        public int BlinkInterval { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="enabled">Terminal block output is enabled.</param>
        /// <param name="action">Action for which the terminal block output is enabled.</param>
        /// <param name="blinkInterval">Time in which the terminal block output shall blink in case the output is set to blink.</param>
        public TerminalBlockConfig(bool enabled, ActionType action, int blinkInterval)
        {
            // Values are stored as given. BlinkInterval is kept even when Action is not BLINK, and
            // it is not range-checked.
            this.Enabled = enabled;
            this.Action = action;
            this.BlinkInterval = blinkInterval;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="that">TerminalBlockConfig instance that will be copied into the new TerminalBlockConfig instance.</param>
        public TerminalBlockConfig(TerminalBlockConfig that)
        {
            // All three members are value types, so this member-wise copy shares nothing with the
            // source. that must not be null.
            this.Enabled = that.Enabled;
            this.Action = that.Action;
            this.BlinkInterval = that.BlinkInterval;
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        /// <returns>A string representation of the object.</returns>
        public override string ToString()
        {
            // Action prints by member name, for example "Action: KVM_STATUS", not by its number 4.
            return "TerminalBlockConfig - Enabled: " + Enabled + ", Action: " + Action + ", BlinkInterval: " + BlinkInterval;
        }
    }
}
