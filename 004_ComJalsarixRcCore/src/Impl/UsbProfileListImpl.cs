using System;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl {

    /// <summary>
    /// Implementation of UsbProfileList type.
    /// </summary>
    internal class UsbProfileListImpl : UsbProfileList, ICloneable {

        #region Properties

        /// <summary>
        /// String message describing what went wrong, if the profile list
        /// is not valid (Validate() does not return 1).
        /// </summary>
        public string ErrorMsg { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Class constructor
        /// </summary>
        public UsbProfileListImpl() {
            // Starts empty; Validate treats any non-empty text as failure.
            ErrorMsg = "";
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Appends the given string to the ErrorMsg member string.
        /// </summary>
        /// <param name="s">String to add to the error message.</param>
        private void AddError(string s) {
            // The "ERROR: " prefix is added only once, before the first message.
            if (ErrorMsg.Length < 1) {
                ErrorMsg += T._("ERROR: ");
            }
            ErrorMsg += s;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a profile to the list
        /// </summary>
        /// <param name="entry">The profile to be added</param>
        /// <param name="isActive">Whether or not this profile is active</param>
        /// <param name="isPreferred">Whether or not this profile is preferred</param>
        public void AddProfile(UsbProfile entry, bool isActive, bool isPreferred) {
            // The entry is added even when it duplicates an Active or Preferred flag; the first
            // flagged entry keeps the role and the later one only records an error.
            Profiles.Add(entry);

            if (isActive && Active != null) {
                AddError(string.Format(T._("Duplicate Active: {0} : {1}\n"), Active.Name, entry.Name));
            } else if (isActive && Active == null) {
                Active = entry;
            }

            if (isPreferred && Preferred != null) {
                AddError(string.Format(T._("Duplicate Preferred: {0} : {1}\n"), Preferred.Name, entry.Name));
            } else if (isPreferred && Preferred == null) {
                Preferred = entry;
            }
        }

        /// <summary>
        /// After adding all profiles, this method is called to ensure the
        /// profiles all have the proper Active/Preferred/Selected states, if
        /// there are any profiles.
        /// </summary>
        /// <returns>1 if valid, otherwise -1</returns>
        public int Validate() {
            // Declared outside the loop so its final value shows whether a selected profile was
            // found.
            int i = 0;


            // An empty list is valid: it returns 1 without requiring Active, Preferred or
            // Selected.
            if (Profiles.Count > 0) {

                if (Active == null) {
                    AddError(T._("No Active profile in message") + "\n");
                }

                if (Preferred == null) {
                    AddError(T._("No Preferred profile in message") + "\n");
                }

                // Must have one profile selected
                for (i = 0; i < Profiles.Count; i++) {
                    if (((UsbProfile)Profiles[i]).Selected) {
                        break;
                    }
                }
                // i equals Count only when the loop ran to the end without finding a selected
                // profile.
                if (i == Profiles.Count) {
                    AddError(T._("No Selected profile"));
                }

                // Errors from AddProfile, such as duplicates, also fail validation here; the list
                // is cleared but ErrorMsg is kept for the caller.
                if (ErrorMsg.Length > 0) {
                    Clear();

                    return -1;
                }
            }

            return 1;
        }

        /// <summary>
        /// Note: Not a real Clone() function...
        /// </summary>
        /// <returns></returns>
        public override object Clone() {
                // The Profiles collection is shared rather than copied, so adding to or clearing
                // one list affects the other.
                return new UsbProfileListImpl() {
                                                    Active      = this.Active,
                                                    Preferred   = this.Preferred,
                                                    Profiles    = this.Profiles
                                                };
        }

        #endregion
    }
}
