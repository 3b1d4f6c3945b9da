/*
 * Defines integer status codes grouped by protocol or subsystem. In every code, the first hex
 * digit is shared by one group: 1 RFB, 3 MSP, 7 CRP, 6 driver redirection, 4 serial port, 8 AKC, 9
 * RAP and A RSP. The second hex digit matches the name prefix: 0 for PP_ERR_, 1 for PP_WARN_ and 2
 * for PP_INFO_. The third and fourth digits pick a subgroup, and the last four number the codes
 * within it. Groups whose first digit is 8 or above are written as negative decimals that hold the
 * same bit pattern.
 */
namespace Com.Jalsarix.Core
{
    /// <summary>
    /// Holds only const fields, so the compiler copies each value into every assembly that uses it.
    /// If a value changes here, any assembly referencing it keeps the old number until it is
    /// rebuilt.
    /// </summary>
    public static class ErrorCodes
    {
        // RFB Errors
        public const int PP_ERR_RFB_NO_PERM                         = 0x10000001;  //!< No permission
        /// <summary>
        /// This first RFB block uses subgroup 00, so 0x10000002 is code 2 of RFB subgroup 00, with
        /// error digit 0.
        /// </summary>
        public const int PP_ERR_RFB_NO_SRV_PASSWD                   = 0x10000002;  //!< No server password defined
        public const int PP_ERR_RFB_AUTH_FAILED                     = 0x10000003;  //!< Authentification failed

        // RFB VM Error/Info
        public const int PP_INFO_RFB_VM_OK                          = 0x12010000;  //!< INFO
        /// <summary>
        /// Subgroup 01 uses one sequence of low digits for every severity. VM_OK takes 0000, the
        /// errors run 0001 to 0008 and the infos and warning continue after them. This keeps the
        /// low part unique within the subgroup even though the second digit differs.
        /// </summary>
        public const int PP_ERR_RFB_TOO_MANY_VM_CLIENTS             = 0x10010001;  //!< ERR
        public const int PP_ERR_RFB_VM_MFS_CONN_FAILED              = 0x10010002;  //!< ERR
        public const int PP_ERR_RFB_VM_MFS_CONN_DENIED              = 0x10010003;  //!< ERR
        public const int PP_ERR_RFB_VM_SHARE_DENIED                 = 0x10010004;  //!< ERR
        public const int PP_ERR_RFB_VM_MFS_BAD_PARAMETER            = 0x10010005;  //!< ERR
        public const int PP_ERR_RFB_VM_DRIVE_BUSY                   = 0x10010006;  //!< ERR
        public const int PP_ERR_RFB_VM_PERMISSION_DENIED            = 0x10010007;  //!< ERR
        public const int PP_ERR_RFB_VM_ALREADY_OTHER_SESSION        = 0x10010008;  //!< ERR
        /// <summary>
        /// The four drive-disconnect infos rise by one per drive, from 0x12010009 for drive 1 to
        /// 0x1201000C for drive 4.
        /// </summary>
        public const int PP_INFO_RFB_VM_DRIVE_1_DISCONNECTED        = 0x12010009;  //!< INFO
        public const int PP_INFO_RFB_VM_DRIVE_2_DISCONNECTED        = 0x1201000A;  //!< INFO
        public const int PP_INFO_RFB_VM_DRIVE_3_DISCONNECTED        = 0x1201000B;  //!< INFO
        public const int PP_INFO_RFB_VM_DRIVE_4_DISCONNECTED        = 0x1201000C;  //!< INFO
        public const int PP_WARN_RFB_VM_OK_BUT_USB_DOWN             = 0x1101000D;  //!< WARN
   
        /// <summary>
        /// Subgroup 02 mixes severities in one sequence: errors 0001 to 0006, warnings at 0007 and
        /// 0009, and an info at 000B.
        /// </summary>
        public const int PP_ERR_RFB_EXCL_ACCESS                     = 0x10020001;  //!< ERR
        public const int PP_ERR_RFB_KVM_PORT_DENIED                 = 0x10020002;  //!< ERR
        public const int PP_ERR_RFB_TOO_MANY_CLIENTS                = 0x10020003;  //!< ERR
        public const int PP_ERR_RFB_PORT_CONNECT_FAILED             = 0x10020004;  //!< ERR
        public const int PP_ERR_RFB_ALL_LINKS_BUSY                  = 0x10020005;  //!< ERR
        public const int PP_ERR_RFB_SWITCHING_VM_SHARE_DENIED       = 0x10020006;  //!< ERR
        public const int PP_WARN_RFB_USB_DOWN                       = 0x11020007;  //!< WARN
        public const int PP_WARN_RFB_CIM_FW_UPGRADE_AVAILABLE       = 0x11020009;  //!< WARN
        public const int PP_ERR_RFB_MM_SSH_CONN_FAILED              = 0x1002000A;  //!< ERR
        public const int PP_INFO_RFB_SWITCH_COMPLETED               = 0x1202000B;  //!< INFO

        /// <summary>
        /// These continue the subgroup 02 sequence after SWITCH_COMPLETED at 000B, taking 000C and
        /// 000D.
        /// </summary>
        public const int PP_ERR_RFB_SWITCH_AUDIO_SHARE_DENIED        = 0x1002000C; //!< ERR
        public const int PP_ERR_RFB_REMOTE_ACCESS_DENIED             = 0x1002000D; //!< ERR

        // Video errors
        public const int PP_ERR_RFB_VIDEO_RAW_FB_DENIED             = 0x10030001;  //!< ERR
        /// <summary>
        /// Video codes form subgroup 03.
        /// </summary>
        public const int PP_ERR_RFB_VIDEO_RAW_FB_FAILED             = 0x10030002;  //!< ERR

        // Power Errors
        public const int PP_INFO_RFB_POWER_COMPLETED                = 0x12080001;  //!< INFO
        /// <summary>
        /// Power codes form subgroup 08, and the info COMPLETED takes 0001 rather than 0000.
        /// </summary>
        public const int PP_ERR_RFB_POWER_FAILED                    = 0x10080002;  //!< ERR
        public const int PP_ERR_RFB_POWER_DENIED                    = 0x10080003;  //!< ERR
        public const int PP_ERR_RFB_POWER_IN_PROGRESS               = 0x10080004;  //!< ERR

        //! USB2.0 Profile 
        public const int PP_ERR_RFB_USB_PROFILE_SWITCH_DENIED       = 0x10070001;   //!< ERR
        /// <summary>
        /// USB profile codes form subgroup 07, with the warning at 0002 between two errors.
        /// </summary>
        public const int PP_WARN_RFB_USB_PROFILE_NOT_PREFERRED      = 0x11070002;   //!< WARN
        public const int PP_ERR_RFB_USB_PROFILE_NOT_APPLICABLE      = 0x10070003;   //!< ERR

        // Other errors
        public const int PP_ERR_RFB_UNEXPECTED                      = 0x10040001;  //!< ERR
        /// <summary>
        /// Subgroup 04 holds errors 0001 to 0005.
        /// </summary>
        public const int PP_ERR_RFB_BAD_PROTO_VER                   = 0x10040002;  //!< ERR
        public const int PP_ERR_RFB_PROTO_ERROR                     = 0x10040003;  //!< ERR
        public const int PP_ERR_RFB_INTERNAL_ERROR                  = 0x10040004;  //!< ERR
        public const int PP_ERR_RFB_CLIENT_LOST                     = 0x10040005;  //!< ERR
        /// <summary>
        /// NO_SSL_CONN opens subgroup 06, which the two disconnect infos below continue at 0002 and
        /// 0003.
        /// </summary>
        public const int PP_ERR_RFB_NO_SSL_CONN                     = 0x10060001;  //!< ERR

        public const int PP_INFO_RFB_DISCONNECT_CONN               = 0x12060002;  //!< INFO
        public const int PP_INFO_RFB_DISCONNECT_FORCE_CONN         = 0x12060003;  //!< INFO

        // Media space protocol (MSP) errors
        public const int PP_ERR_MSP_AUTH_FAILED                     = 0x30000001;  //!< ERR
        /// <summary>
        /// MSP codes have first hex digit 3. Subgroup 00 holds the four authentication and
        /// permission errors.
        /// </summary>
        public const int PP_ERR_MSP_NO_PERMISSION                   = 0x30000002;  //!< ERR
        public const int PP_ERR_MSP_NO_WRITE_PERMISSION             = 0x30000003;  //!< ERR
        public const int PP_ERR_MSP_NO_KERBEROS                     = 0x30000004;  //!< ERR

        /// <summary>
        /// MSP subgroup 01 holds errors 0001 to 0009.
        /// </summary>
        public const int PP_ERR_MSP_NO_SUCH_MS_INDEX                = 0x30010001;  //!< ERR
        public const int PP_ERR_MSP_NOT_AVAILABLE                   = 0x30010002;  //!< ERR
        public const int PP_ERR_MSP_ALREADY_CONNECTED               = 0x30010003;  //!< ERR
        public const int PP_ERR_MSP_ALREADY_IMAGE                   = 0x30010004;  //!< ERR
        public const int PP_ERR_MSP_VM_SHARE_DENIED                 = 0x30010005;  //!< ERR
        public const int PP_ERR_MSP_VM_ALREADY_OTHER_SESSION        = 0x30010006;  //!< ERR
        public const int PP_ERR_MSP_MM_SSH_CONN_FAILED              = 0x30010007;  //!< ERR
        public const int PP_ERR_MSP_NOT_AVAILABLE_BLADE_CHASSIS     = 0x30010008;  //!< ERR
        public const int PP_ERR_MSP_AUDIO_ALREADY_OTHER_SESSION     = 0x30010009;  //!< ERR
        /// <summary>
        /// The MSP OK info sits in subgroup 02, not 01, as 0x32020000. The protocol errors, quit
        /// infos and warning below continue that sequence from 0001 to 0005.
        /// </summary>
        public const int PP_INFO_MSP_OK                             = 0x32020000;  //!< INFO

        /// <summary>
        /// Many MSP, CRP, RAP and RSP codes of the same name share the low seven hex digits. For
        /// example, PROTOCOL_ERROR is 0x30020001, 0x70020001, 0x90020001 and 0xA0020001. Only the
        /// first digit shows which protocol a code belongs to, so compare the whole value.
        /// </summary>
        public const int PP_ERR_MSP_PROTOCOL_ERROR                  = 0x30020001;  //!< ERR
        public const int PP_ERR_MSP_INTERNAL_ERROR                  = 0x30020002;  //!< ERR
        public const int PP_INFO_MSP_QUIT_USER_CANCELLED            = 0x32020003;  //!< INFO
        public const int PP_INFO_MSP_QUIT_DEVICE_CANCELLED          = 0x32020004;  //!< INFO

        public const int PP_WARN_MSP_OK_BUT_USB_DOWN                = 0x31020005;  //!< WARN

        // Client Redirectory Protocol (CRP) errors
        public const int PP_ERR_CRP_AUTH_FAILED                     = 0x70000001;  //!< ERR
        /// <summary>
        /// CRP codes have first hex digit 7 and follow the MSP layout in subgroups 00, 01 and 02.
        /// </summary>
        public const int PP_ERR_CRP_NO_PERMISSION                   = 0x70000002;  //!< ERR

        public const int PP_ERR_CRP_NO_SUCH_MS_INDEX                = 0x70010001;  //!< ERR
        public const int PP_ERR_CRP_NOT_AVAILABLE                   = 0x70010002;  //!< ERR
        public const int PP_ERR_CRP_ALREADY_CONNECTED               = 0x70010003;  //!< ERR
        public const int PP_ERR_CRP_CONN_FAILED                     = 0x70010004;  //!< ERR
        public const int PP_ERR_CRP_SHARE_DENIED                    = 0x70010005;  //!< ERR
        public const int PP_ERR_CRP_MM_SSH_CONN_FAILED              = 0x70010006;  //!< ERR
        public const int PP_ERR_CRP_NOT_AVAILABLE_BLADE_CHASSIS     = 0x70010007;  //!< ERR
        /// <summary>
        /// As with MSP, the CRP OK info is 0x72020000, opening subgroup 02 with the errors and quit
        /// infos below.
        /// </summary>
        public const int PP_INFO_CRP_OK                             = 0x72020000;  //!< INFO

        public const int PP_ERR_CRP_PROTOCOL_ERROR                  = 0x70020001;  //!< ERR
        public const int PP_ERR_CRP_INTERNAL_ERROR                  = 0x70020002;  //!< ERR
        public const int PP_INFO_CRP_QUIT_USER_CANCELLED            = 0x72020003;  //!< INFO
        public const int PP_INFO_CRP_QUIT_DEVICE_CANCELLED          = 0x72020004;  //!< INFO

        // Driver Redirection
        public const int PP_INFO_DRVREDIR_OK                        = 0x62000000;  //!< OK

        /// <summary>
        /// Driver redirection uses subgroup 00 for every code, so one low-digit sequence numbers
        /// all of them. The OK code above carries info digit 2, and MEDIUM_CHANGING takes position
        /// 0007 with warning digit 1.
        /// </summary>
        public const int PP_ERR_DRVREDIR_UNKNOWN_ERROR              = 0x60000001;  //!< unknown
        public const int PP_ERR_DRVREDIR_DRIVE_OPEN_ERROR           = 0x60000002;  //!< Could not open the redirected drive 
        public const int PP_ERR_DRVREDIR_NO_MEDIUM                  = 0x60000003;  //!< Could not find medium in redirected drive
        public const int PP_ERR_DRVREDIR_IO_ERROR                   = 0x60000004;  //!< I/O error
        public const int PP_ERR_DRVREDIR_DRV_TYPE_NOT_SUPP          = 0x60000005;  //!< Drive type not supported
        public const int PP_ERR_DRVREDIR_LOCK_FAILED                = 0x60000006;  //!< Lock failed
        public const int PP_WARN_DRVREDIR_MEDIUM_CHANGING           = 0x61000007;  //!< Medium changing
        public const int PP_ERR_DRVREDIR_DRIVE_NOT_SUPPORTED        = 0x60000008;  //!< Drive not supported

        //! Serial Port Redirection
        public const int PP_ERR_SXP_PORT_PERMISSION_DENIED          = 0x40000001; //!< ERR_PORT_PERMISSION_DENIED
        /// <summary>
        /// Every serial-port code has error digit 0. Subgroups 00, 01 and 02 each start their
        /// numbering at 0001.
        /// </summary>
        public const int PP_ERR_SXP_EXCL_ACCESS                     = 0x40000002; //!< ERR_EXCLUSIVE_ACCESS_ENABLED
        public const int PP_ERR_SXP_PORT_UNAVAILABLE                = 0x40010001;  //!< ERR_PORT_UNAVAILABLE
        public const int PP_ERR_SXP_PORT_NOT_SPECIFIED              = 0x40010002;  //!< ERR_NO_PORT_SPECIFIED
        public const int PP_ERR_SXP_PORT_INVALID                    = 0x40010003;  //!< ERR_INVALID_PORT 
        public const int PP_ERR_SXP_NOT_VALID_SERIAL_PORT           = 0x40010004;  //!< ERR_NOT_VALID_SERIAL_PORT 
        public const int PP_ERR_SXP_PORT_CANNOT_SEARCH_BY_NAME      = 0x40010005;  //!< ERR_CANNOT_SEARCH_BY_NAME
        public const int PP_ERR_SXP_PORT_TOO_MANY_CLIENTS           = 0x40010006;  //!< ERR_TOO_MANY_CLIENTS
        public const int PP_ERR_SXP_INVALID_REQUEST                 = 0x40020001; //!< ERR_INVALID_REQUEST
        public const int PP_ERR_SXP_NETWORK_READ_ERROR              = 0x40020002; //!< ERR_NETWORK_READ_ERROR
        public const int PP_ERR_SXP_NETWORK_WRITE_ERROR             = 0x40020003; //!< ERR_NETWORK_WRITE_ERROR
        public const int PP_ERR_SXP_UNKNOWN                         = 0x40020004; //!< ERR_UNKNOWN
        //Server KVM client
        public const int PP_ERR_AKC_NO_COOKIE_PASSED					= -2147483647;
        public const int PP_ERR_AKC_SID_TIMEOUT							= -2147483646;
        public const int PP_ERR_AKC_NO_SID_IN_URL						= -2147483645;

        // RAP Errors
        public const int PP_ERR_RAP_AUTH_FAILED                     = -1879048191; //!< ERR
        public const int PP_ERR_RAP_NO_PERMISSION                   = -1879048190; //!< ERR

        public const int PP_ERR_RAP_NO_SUCH_MS_INDEX                = -1878982655; //!< ERR
        public const int PP_ERR_RAP_NOT_AVAILABLE                   = -1878982654; //!< ERR
        public const int PP_ERR_RAP_ALREADY_CONNECTED               = -1878982653; //!< ERR
        public const int PP_ERR_RAP_CONN_FAILED                     = -1878982652; //!< ERR
        public const int PP_ERR_RAP_SHARE_DENIED                    = -1878982651; //!< ERR
        public const int PP_ERR_RAP_INVALID_SETTINGS                = -1878982650; //!< ERR
        public const int PP_ERR_RAP_VM_ALREADY_OTHER_SESSION        = -1878982649; //!< ERR
        public const int PP_ERR_RAP_TB_NO_FULLACCESS                = -1878982648; //!< ERR
        /// <summary>
        /// -1845362688 is 0x92020000, which has info digit 2, subgroup 02 and position 0000, the
        /// same low part as PP_INFO_MSP_OK.
        /// </summary>
        public const int PP_INFO_RAP_OK                             = -1845362688; //!< INFO

        public const int PP_ERR_RAP_PROTOCOL_ERROR                  = -1878917119; //!< ERR
        public const int PP_ERR_RAP_INTERNAL_ERROR                  = -1878917118; //!< ERR
        public const int PP_INFO_RAP_QUIT_USER_CANCELLED            = -1845362685; //!< INFO
        public const int PP_INFO_RAP_QUIT_DEVICE_CANCELLED          = -1845362684; //!< INFO

        /// <summary>
        /// -1862139899 is 0x91020005, the warning in the same low position as
        /// PP_WARN_MSP_OK_BUT_USB_DOWN.
        /// </summary>
        public const int PP_WARN_RAP_OK_BUT_USB_DOWN                = -1862139899; //!< WARN

        /// <summary>
        /// The microphone and speaker stream infos continue subgroup 02 after the warning at 0005,
        /// running from 0x92020006 to 0x92020009.
        /// </summary>
        public const int PP_INFO_RAP_MIC_STREAM_ON                  = -1845362682; //!< INFO
        public const int PP_INFO_RAP_MIC_STREAM_OFF                 = -1845362681; //!< INFO
        public const int PP_INFO_RAP_SPK_STREAM_ON                  = -1845362680; //!< INFO
        public const int PP_INFO_RAP_SPK_STREAM_OFF                 = -1845362679; //!< INFO

        // Raw Serial Port(RSP) errors
        public const int PP_ERR_RSP_AUTH_FAILED                     = -1610612735;    //!< ERR
        public const int PP_ERR_RSP_NO_PERMISSION                   = -1610612734;    //!< ERR
        /// <summary>
        /// -1576927232 is 0xA2020000. The RSP auth, protocol and quit codes use the same low
        /// positions as the MSP codes of those names.
        /// </summary>
        public const int PP_INFO_RSP_OK                             = -1576927232;    //!< INFO
        public const int PP_ERR_RSP_PROTOCOL_ERROR                  = -1610481663;    //!< ERR
        public const int PP_ERR_RSP_INTERNAL_ERROR                  = -1610481662;    //!< ERR
        public const int PP_INFO_RSP_QUIT_USER_CANCELLED            = -1576927229;    //!< INFO
        public const int PP_INFO_RSP_QUIT_DEVICE_CANCELLED          = -1576927228;    //!< INFO
    }
}
