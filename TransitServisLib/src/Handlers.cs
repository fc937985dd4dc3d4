/*
 * Declares callback signatures for incoming terminal packets and server packets.
 */
using System;
using System.Collections.Generic;

namespace TransitServisLib
{
    public delegate void IncomNewPacketFromTT(List<Int32> owners, NewPacketFromTT n_pk);

    public delegate void IncomPacketFromSrv(IPacket pk);
}
