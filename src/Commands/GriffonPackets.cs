/*
 * Protobuf messages that each carry one boolean at field 1: attack or grab pressed, or player
 * grabbed.
 */
using ProtoBuf;

namespace LorriVel.Commands;

[ProtoContract]
public class GriffonAttackPacket
{
    [ProtoMember(1)] public bool Pressed;
}

[ProtoContract]
public class GriffonGrabPacket
{
    [ProtoMember(1)] public bool Pressed;
}

[ProtoContract]
public class GriffonGrabbedPlayerPacket
{
    [ProtoMember(1)] public bool Grabbed;
}
