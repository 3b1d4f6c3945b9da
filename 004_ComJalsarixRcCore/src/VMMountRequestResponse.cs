/*
 * Carries a virtual-media mount or unmount request or its response: the option, index,
 * credentials, host, image and return code. Its copy constructor duplicates the strings, and a
 * notification event derived from the return code is created on first use.
 */
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore.Impl.Rfb;
using System;

namespace Com.Jalsarix.RcCore
{
    public class VMMountRequestResponse
    {
        /// <summary>
        /// Created only when NotificationEvent is first read, then reused.
        /// </summary>
        private RfbNotificationEvent _notificationEvent;

        public Options Option {get; set;}

        public int Index { get; private set; }
        public string User {get; private set;}
        public string Password {get; private set;}
        public string Host {get; private set; }
        public string Image {get; private set;}

        public int RetCode { get; private set; }

        /// <summary>
        /// Option stays DISCONNECT, the enum's first value, and Index and RetCode stay 0 unless
        /// set.
        /// </summary>
        public VMMountRequestResponse(string host, string image)
        {
            Host = host;
            Image = image;
        }

        public VMMountRequestResponse(Options option, int index, string user, string password, string host, string image)
        {
            Option = option;
            Index = index;
            User = user;
            Password = password;
            Host = host;
            Image = image;
        }

        /// <summary>
        /// Response form: only option, index and return code are set, and the strings remain null.
        /// </summary>
        public VMMountRequestResponse(Options option, int index, int retCode)
        {
            Option = option;
            Index = index;
            RetCode = retCode;
        }

        /// <summary>
        /// The copy has its own string instances, null stays null, and its notification event is
        /// rebuilt on demand from the copied RetCode.
        /// </summary>
        public VMMountRequestResponse(VMMountRequestResponse parent)
        {
            this.Option = parent.Option;
            this.Index = parent.Index;
            if(parent.User != null){
                this.User = string.Copy(parent.User);
            }
            if(parent.Password != null){
                this.Password = string.Copy(parent.Password);
            }
            if(parent.Host != null){
                this.Host = string.Copy(parent.Host);
            }
            if(parent.Image!=null){
                this.Image = string.Copy(parent.Image);
            }
            this.RetCode = parent.RetCode;
        }

        public NotificationEvent NotificationEvent
        {
            get
            {
                // Flags are 0 and the error code is RetCode; since RetCode has a private setter
                // and is set only in constructors, the cached event stays consistent.
                return _notificationEvent ?? (_notificationEvent = new RfbNotificationEvent(0, this.RetCode));
            }
        }

        public override string ToString()
        {
            // The password is left out of the text, and RetCode is printed in hexadecimal; for
            // example, 255 appears as "FF".
            return "[option=" + Option.ToString() + ",index=" + Index.ToString() + ",user=" + User +",host="+Host +",image=" + Image  + ",retCode=" + RetCode.ToString("X") + "]";
        }

        public enum Options
            {
                DISCONNECT,
                CONNECT,
            };
    }
}
