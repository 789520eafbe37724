/*
 * A protobuf message carrying one companion's map position, dimension, name and facing, or, with
 * Remove set, its removal by entity id. The ProtoMember numbers define the wire format and must
 * match on both sides.
 */
using ProtoBuf;

namespace LorriVel.Commands;

[ProtoContract]
public class FswCompanionMapPacket
{
    [ProtoMember(1)] public long EntityId;
    [ProtoMember(2)] public double X;
    [ProtoMember(3)] public double Y;
    [ProtoMember(4)] public double Z;
    [ProtoMember(5)] public int Dimension;
    [ProtoMember(6)] public bool Remove;
    [ProtoMember(7)] public string Name;
    [ProtoMember(8)] public float Yaw;
}
