/*
 * Enumerations for the GX protocol: backlight types, endpoint ids and per-endpoint command ids,
 * and return status codes.
 */
namespace LibGX
{
    public enum eBacklightType
    {
        None = 0,
        Mono = 1,
        RGB = 24
    }
}

namespace LibGX2
{
    public enum eDVCommand
    {
        RE = ('E'+('R'<<8)),
        XX = ('X'+('X'<<8))
    }
    /// <summary>
    /// Each id packs two ASCII letters into 16 bits, with the first letter of the name in the high
    /// byte: GX is ('G' &lt;&lt; 8) + 'X' = 0x4758. Command ids repeat across endpoints, with IF
    /// appearing in four enums, so a command is only meaningful together with its endpoint.
    /// </summary>
    public enum eEndpoints
    {
        GX = ('X' + ('G' << 8)),
        LE = ('E' + ('L' << 8)),
        LC = ('C' + ('L' << 8)),
        FB = ('B' + ('F' << 8)),
        DV = ('V' + ('D' << 8)),
        IR = ('R' + ('I' << 8)),
        KP = ('P' + ('K' << 8))
    }
    public enum eFBCommand
    {
        FP = ('P' + ('F' << 8)),
        FG = ('G' + ('F' << 8)),
        GM = ('M' + ('G' << 8)),
        GS = ('S' + ('G' << 8))
    }
    public enum eGXCommands
    {
        IF = ('F' + ('I' << 8)),
        EL = ('L' + ('E' << 8)),
        DV = ('V' + ('D' << 8)),
        EC = ('C' + ('E' << 8))
    }
    public enum eIRCommand
    {
        IF = ('F' + ('I' << 8)),
        MO = ('O' + ('M' << 8))

    }
    public enum eKPCommand
    {
        SB = ('B' + ('S' << 8)),
        IF = ('F' + ('I' << 8))
    }
    public enum eLCCommand
    {
        SH = ('H' + ('S' << 8)),   
        SC = ('C' + ('S' << 8)),
        SB = ('B' + ('S' << 8)),
        DB = ('B' + ('D' << 8)),
        DC = ('C' + ('D' << 8)),
        DH = ('H' + ('D' << 8)),
        RB = ('B' + ('R' << 8)),
        RC = ('C' + ('R' << 8)),
        RH = ('H' + ('R' << 8)),
        IF = ('F' + ('I' << 8))

    }
    public enum eLECommand
    {
        SB = ('B' + ('S' << 8)),

    }
    /// <summary>
    /// Values are mixed decimal and hex; all except StatusOK and DCSNotSupported have bit 15 set.
    /// IFResponse rejects anything other than StatusOK.
    /// </summary>
    public enum eReturnStatus
    {
        StatusOK            = 0,
        DCSNotSupported     = 1,
        IncompleteHeader    = 32769,
        NoEndpointCommand   = 32770,
        InvalidHeader       = 32771,
        UnrecognizedVersion = 32896,
        UnknownEndpoint     = 32912,
        UnkownCommand       = 32913,
        InvalidDestination  = 32929,
        InvalidSource       = 0x80B0,
        HeaderCorrupt       = 0x80C0,
        NotEnoughData = 36865,
        UnkownError = 0xDEAD,
        Unknown = 0xFFFF
    }
}
