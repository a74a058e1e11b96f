/*
 * Defines the SOLNENIA channel class and one subclass per communication way. Each subclass only
 * passes the driver and the driver's object handle to the base constructor, so the class itself
 * records the channel's kind. DrvObjectID is a separate settable number that these constructors
 * never set from the object handle.
 */
using LANTAVIADrvClassLibrary;

namespace SOLNENIAClassLibrary
{
    /// <summary>
    /// A SOLNENIA channel; the classes below are its comm-way specific kinds.
    /// </summary>
    public class CHFBChannel : CICSDrvChannel
    {
        /// <summary>
        /// The object handle goes to the base channel; DrvObjectID is left at 0 here.
        /// </summary>
        public CHFBChannel(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }

        public uint DrvObjectID { get; set; }
    }

    public class CHFBChannel_FMS_CIF_50 : CHFBChannel
    {
        public CHFBChannel_FMS_CIF_50(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }
    }

    public class CHFBChannel_FDL_CIFX : CHFBChannel
    {
        public CHFBChannel_FDL_CIFX(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }
    }

    public class CHFBChannel_DP_CIFX_CIF50 : CHFBChannel
    {
        public CHFBChannel_DP_CIFX_CIF50(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }
    }

    public class CHFBChannel_RE_CIFX : CHFBChannel
    {
        public CHFBChannel_RE_CIFX(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }
    }

    public class CHFBChannel_CCLINK_CIFX : CHFBChannel
    {
        public CHFBChannel_CCLINK_CIFX(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }
    }

    public class CHFBChannel_DEVICENET_CIFX : CHFBChannel
    {
        public CHFBChannel_DEVICENET_CIFX(CHFBDrv drv, int objectHandle) : base(drv, objectHandle)
        {
        }
    }
}
