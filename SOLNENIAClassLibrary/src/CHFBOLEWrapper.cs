/*
 * Gives SOLNENIA its own type of the shared OLE wrapper.
 */
using LANTAVIADrvClassLibrary;

namespace SOLNENIAClassLibrary
{
    public class CHFBOLEWrapper : CICSDrvOLEWrapper
    {
    }
}
