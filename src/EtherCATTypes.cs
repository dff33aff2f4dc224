/*
 * Declares enumerations for mailbox error details, slave states and mailbox protocol types, plus
 * an interface whose implementers return a frame as a byte array.
 */
namespace ESIGenerator {
    using SharpPcap;

    public enum MbxErrorDetailEnum : int {
        SYNTAX = 1,
        UNSUPPORTEDPROTOCOL = 2,
        INVALIDCHANNEL = 3,
        SERVICENOTSUPPORTED = 4,
        INVALIDHEADER = 5,
        SIZETOOSHORT = 6,
        NOMOREMEMORY = 7,
        INVALIDSIZE = 8
    }
    public enum SlaveState : byte {
        INIT = 1,
        PRE_OP = 2,
        BOOT = 3,
        SAFE_OP = 4,
        /// <summary>
        /// Values jump from 4 to 8, so don't treat states as consecutive numbers.
        /// </summary>
        OP = 8
    }
    public enum MbxType : int {
        ERROR = 0,
        EOE = 2,
        COE = 3,
        FOE = 4,
        SOE = 5,
        VENDOR_SPECIFIC = 15
    }
    public interface SDOFrames {
        byte[] GetFrame();
    }
}
