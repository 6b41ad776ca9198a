using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// Peer shares (files and folders a user shares with others by email), over PeerShareTable.
    /// </summary>
    public class GladPeerShare
    {
        public static PeerShare GetPeerShareById(Guid ShareUid)
        {
            return PeerShareTable.GetPeerShareById(ShareUid);
        }

        /// <summary>
        /// The shares others have given to this email.
        /// </summary>
        public static List<PeerShareReceived> EnumRecivedSharedObjects(string Email)
        {
            return PeerShareTable.EnumReceivedPeerShare(Email);
        }

        public static List<PeerShare> EnumSharedObjects(Guid OwnerUid)
        {
            return PeerShareTable.EnumOwnPeerShare(OwnerUid);
        }

        public static List<PeerShare> EnumPeerShareOwnedbyUser(Guid OwnerUid)
        {
            return PeerShareTable.EnumOwnPeerShare(OwnerUid);
        }

        public static List<PeerShareACL> GetSharedObjectAcls(Guid ShareUid)
        {
            return PeerShareTable.GetPeerShareAcls(ShareUid);
        }

        /// <summary>
        /// Removes the share of this path with all its recipients.
        /// </summary>
        public static bool PeerRemoveShare(Guid OwnerUid, string PathLocation)
        {
            return PeerShareTable.DeletePeerShare(OwnerUid, PathLocation);
        }

        /// <summary>
        /// Takes one recipient off a share.
        /// </summary>
        public static void PeerRemoveShareACL(Guid ShareUid, string Email)
        {
            PeerShareTable.DeletePeerShareAcl(ShareUid, Email);
        }
    }
}
