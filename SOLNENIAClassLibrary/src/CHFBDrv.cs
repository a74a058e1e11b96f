/*
 * Builds the SOLNENIA driver on top of the shared CICS driver base and turns channel names
 * reported by the COM driver into channel objects typed by their communication way. A static
 * wrapper is created once and stored on CICSDrvObjectBase by each instance constructor, so the
 * inherited methods use it. Initialize must run first so the wrapper is bound to the COM driver.
 * GetChannelByNameAndCreateCommWaySpecInstance asks the wrapper for the channel list, matches a
 * name and builds a typed channel. It passes ID and CommWay through the inherited ourStack and
 * puts the result in channelList. CreateCommWaySpecificChannelObject holds the same type mapping,
 * with a generic fallback.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using LANTAVIADrvClassLibrary;

namespace SOLNENIAClassLibrary
{
    public class CHFBDrv : CICSDrv
    {
        /// <summary>
        /// Shared by every CHFBDrv instance and created once by the static constructor.
        /// </summary>
        private static CHFBOLEWrapper solneniaOLEWrapper;

        #region Variables used by all channel types
        int msgIndicationCount = 0;
        #endregion

        #region Constructors
        /// <summary>
        /// Assigns to a static field on CICSDrvObjectBase, so every object sharing that base uses
        /// this SOLNENIA wrapper from now on, whichever driver was built before.
        /// </summary>
        public CHFBDrv() : base ()
        {
            CICSDrvObjectBase.ralbeMexOLEWrapper = solneniaOLEWrapper;
        }

        /// <summary>
        /// Runs before the first instance constructor, so solneniaOLEWrapper is never null when the
        /// constructor above copies it.
        /// </summary>
        static CHFBDrv()
        {
            solneniaOLEWrapper = new CHFBOLEWrapper();
            DrvAcronym = "SOLNENIA";
        }
        #endregion

        #region Properties
        /// <summary>
        /// Category puts this counter under "Statistics" in a PropertyGrid.
        /// </summary>
        [Category("Statistics")]
        [CResetable()]
        public int MsgIndicationCount
        {
            get
            {
                return msgIndicationCount;
            }
            set
            {
                msgIndicationCount = value;
            }
        }
        #endregion

        #region Methods
        public override int Initialize()
        {
            // The wrapper result is kept in Last_COM_HResult, but the method returns whatever
            // base.Initialize returns.
            Last_COM_HResult = solneniaOLEWrapper.Initialize("GalvaVan.SOLNENIADrv");
            return base.Initialize();
        }

        /// <summary>
        /// Returns false only when the channel list can't be read. If no name matches, it still
        /// returns true with commWaySpecChannel left null.
        /// </summary>
        public override bool GetChannelByNameAndCreateCommWaySpecInstance(string name, out CICSDrvChannel commWaySpecChannel)
        {
            bool retVal = true;
            object[] channels = null;
            object[] objectIDs = null;
            object numberOfChannels = null;
            commWaySpecChannel = null;

            // ralbeMexOLEWrapper is the static base field the constructor set to
            // solneniaOLEWrapper.
            if (ralbeMexOLEWrapper.GetChannels(ref objectIDs, ref channels, ref numberOfChannels) == (int)CICSDrvOLEWrapper.Hresult.S_OK)
            {
                // Look if the channel (name) passed is on the list provided by the driver
                for (int i = 0; i < (int)numberOfChannels; i++)
                {
                    // Exact, case-sensitive match. The loop stops at the first hit.
                    if (channels[i].ToString() == name)
                    {
                        CHFBChannel newChannel = new CHFBChannel(this, (int)objectIDs[i]);
                        // Reads both values from the driver into this generic channel so the
                        // switch below can choose a subtype.
                        newChannel.GetPropertyValue(() => newChannel.CommWay);
                        newChannel.GetPropertyValue(() => newChannel.DrvObjectID);

                        // Save properties for channels that would be created by CreateObjectOfSpecificType
                        ourStack.Push(newChannel.CommWay);
                        // Because the stack is LIFO, DrvObjectID comes off first and CommWay
                        // second. For example, pushing CommWay then ID 7 leaves 7 on top.
                        ourStack.Push(newChannel.DrvObjectID);

                        // A CommWay not listed here keeps the generic CHFBChannel built above, and
                        // that object goes into the list.
                        switch (newChannel.CommWay)
                        {
                            case CHFBChannel.ECommWay_t.ECommWay_FMS_CIF_50:
                                newChannel = new CHFBChannel_FMS_CIF_50(this, newChannel.Handle);
                                break;

                            case CHFBChannel.ECommWay_t.ECommWay_FDL_CIFX:
                                newChannel = new CHFBChannel_FDL_CIFX(this, newChannel.Handle);
                                break;

                            case CHFBChannel.ECommWay_t.ECommWay_PROFIBUS_DP:
                                newChannel = new CHFBChannel_DP_CIFX_CIF50(this, newChannel.Handle);
                                break;

                            // These three comm ways share one channel class.
                            case CHFBChannel.ECommWay_t.ECommWay_PROFINET_IO:
                            case CHFBChannel.ECommWay_t.ECommWay_PROFINET_RT:
                            case CHFBChannel.ECommWay_t.ECommWay_EtherNET_IP:
                                newChannel = new CHFBChannel_RE_CIFX(this, newChannel.Handle);
                                break;

                            case CHFBChannel.ECommWay_t.ECommWay_CCLINK_IE:
                                newChannel = new CHFBChannel_CCLINK_CIFX(this, newChannel.Handle);
                                break;

                            case CHFBChannel.ECommWay_t.ECommWay_DEVICENET:
                                newChannel = new CHFBChannel_DEVICENET_CIFX(this, newChannel.Handle);
                                break;
                        }

                        if (newChannel != null)
                        {
                            // Assign properties to channels created by CreateObjectOfSpecificType
                            newChannel.DrvObjectID = (uint)ourStack.Pop();
                            // Popped second, matching the push order above, so this is the CommWay
                            // value.
                            newChannel.CommWay = (CHFBChannel.ECommWay_t)ourStack.Pop();
                            // The name comes from the driver's list, so it matches the requested
                            // name exactly.
                            newChannel.Name = channels[i].ToString();

                            // Copy event subscribers from an existing channel of the same name
                            CICSDrvChannel existingChannel = channelList.Find(x => x.Name == newChannel.Name);
                            // Only the first channel with this name is replaced. Its subscribers
                            // and Tag carry over, so handlers attached to the old object keep
                            // receiving events.
                            if (existingChannel != null)
                            {
                                // Copy event subscribers
                                existingChannel.CopyEventSubscribers(newChannel);

                                // Set tag
                                newChannel.Tag = existingChannel.Tag;

                                // Remove existing channel
                                channelList.Remove(existingChannel);
                            }

                            // The new object goes at the end of channelList, not at the old
                            // object's position.
                            channelList.Add(newChannel);

                            // And then make the whole thing available for instance lists in C# applications
                            commWaySpecChannel = newChannel;
                            // Stops the scan once the first matching channel has been stored.
                            break;
                        }
                        else
                        {
                            ourStack.Pop();
                            ourStack.Pop();
                            retVal = false;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Copies the wrapper's error state so callers can read it from the driver.
                Last_COM_HResult = ralbeMexOLEWrapper.Last_COM_HResult;
                lastErrorString = ralbeMexOLEWrapper.LastErrorString;
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Maps a comm way to its channel class as the switch above does. The default case returns
        /// a plain CICSDrvChannel, so this method always returns a new object.
        /// </summary>
        public override CICSDrvChannel CreateCommWaySpecificChannelObject(CICSDrvChannel.ECommWay_t commWay, int objectHandle)
        {
            CICSDrvChannel newChannel = null;
            switch (commWay)
            {
                case CHFBChannel.ECommWay_t.ECommWay_FMS_CIF_50:
                    newChannel = new CHFBChannel_FMS_CIF_50(this, objectHandle);
                    break;

                case CHFBChannel.ECommWay_t.ECommWay_FDL_CIFX:
                    newChannel = new CHFBChannel_FDL_CIFX(this, objectHandle);
                    break;

                case CHFBChannel.ECommWay_t.ECommWay_PROFIBUS_DP:
                    newChannel = new CHFBChannel_DP_CIFX_CIF50(this, objectHandle);
                    break;

                case CHFBChannel.ECommWay_t.ECommWay_PROFINET_IO:
                case CHFBChannel.ECommWay_t.ECommWay_PROFINET_RT:
                case CHFBChannel.ECommWay_t.ECommWay_EtherNET_IP:
                    newChannel = new CHFBChannel_RE_CIFX(this, objectHandle);
                    break;

                case CHFBChannel.ECommWay_t.ECommWay_CCLINK_IE:
                    newChannel = new CHFBChannel_CCLINK_CIFX(this, objectHandle);
                    break;

                case CHFBChannel.ECommWay_t.ECommWay_DEVICENET:
                    newChannel = new CHFBChannel_DEVICENET_CIFX(this, objectHandle);
                    break;

                default:
                    // Then create a general object if there is no type code for the specific channel
                    newChannel = new CICSDrvChannel(this, objectHandle);
                    break;
            }
            return newChannel;
        }

        #endregion
    }
}
