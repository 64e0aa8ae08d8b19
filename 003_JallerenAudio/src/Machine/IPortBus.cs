namespace Jalleren.Audio.Machine;

/// <summary>
/// An x86 port bus: the <c>IN</c>/<c>OUT</c> of interpreted code reaching the emulated
/// cards. The sound driver does its talking to the OPL chip, the PC speaker and the
/// Sound Blaster DSP through the ports named in its file.
/// </summary>
internal interface IPortBus
{
    /// <summary><c>IN AL,port</c>.</summary>
    byte In(ushort port);

    /// <summary><c>OUT port,AL</c>.</summary>
    void Out(ushort port, byte value);
}
