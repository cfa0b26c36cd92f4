using System;

using WinUsbSharp;
using LibGX2;

class GX2Display
{
    private GXProtocol _prot;

    private UsbPipe _PipeIn;
    private UsbPipe _PipeOut;

    private UsbDevice _Device;
    private UsbPipeStream _UsbStream;

    /// <summary>
    /// Takes pipe 0 of interface 0 as the input and pipe 1 as the output. The order of steps
    /// matters: stale bytes are flushed, then the echo handshake resynchronises the stream, and
    /// only then is the first real request sent.
    /// </summary>
    public GX2Display(UsbDevice dev)
    {
        _Device = dev;
        _PipeIn = _Device.Interfaces[0].Pipes[0];
        _PipeOut = _Device.Interfaces[0].Pipes[1];
        _UsbStream = new UsbPipeStream(_PipeIn, _PipeOut);
        _prot = new GXProtocol(_UsbStream);
        FlushDevice();
        SyncDevice();
        ReadProps();
    }

    private void DummyRead()
    {
        _prot.ReadPacket();
    }

    private void ReadProps()
    {
        LibGX2.Endpoints.FB.GM gm = new LibGX2.Endpoints.FB.GM();
        _prot.WritePacket(gm);
        GXPacket packet = _prot.ReadPacket();
        LibGX2.Endpoints.FB.GMResponse response = new LibGX2.Endpoints.FB.GMResponse(packet);

        // Int32.Parse throws if the reply has no "W" or "H" field, or if the value is not a whole
        // number.
        _Width = Int32.Parse(response.Fields["W"]);
        _Height = Int32.Parse(response.Fields["H"]);
    }

    private void FlushDevice()
    {
        //Send a load of bogus command bytes.
        byte[] vals = new byte[4];
        for (int i = 0; i < vals.Length; i++) vals[i] = 0xC0;
        _PipeOut.Write(vals);
        _PipeOut.Flush();
    }

    private void SyncDevice()
    {
        Random r = new Random();

        // A random value and transaction ID let the matching echo be told apart from older
        // replies. r.Next() is below 2^31, so shifting it right by 16 gives an ID in 0..32767.
        LibGX2.Endpoints.GX.EC ec = new LibGX2.Endpoints.GX.EC((uint)r.Next());
        ec.TransactionID = (UInt16)(r.Next() >> 16);

        GXPacket gp;

        // There may be transactions from before, since we're falling through this loop
        // just re-request it.
        do
        {
            _prot.WritePacket(ec);
            gp = _prot.ReadPacket();
            // A null read becomes an empty packet so the status check below always has an object
            // and the request is sent again.
            if (gp == null) gp = new GXPacket();
        } while (gp.ReturnStatus != eReturnStatus.StatusOK);

        // this bit of code will find the answer to the command it just requested
        // I don't know why there are more than one in the stream, though.
        while (true)
        {
            // Returns only when both the transaction ID and the echoed value match. Other packets
            // are read and dropped, and there is no timeout.
            if ((gp != null) && (gp.TransactionID == ec.TransactionID))
            {
                LibGX2.Endpoints.GX.ECResponse response = new LibGX2.Endpoints.GX.ECResponse(gp);

                if (response.Value == ec.Value)
                    // its what it SHOULD be.
                    return;
            }

            gp = _prot.ReadPacket();
        }

    }

    public int Width
    {
        get { return _Width; }
    }

    private int _Width;

    public int Height
    {
        get { return _Height; }
    }

    private int _Height;

    public UsbDevice Device
    {
        get { return _Device; }
    }

    /// <summary>
    /// Sends the request without reading a reply.
    /// </summary>
    public void SwitchToFirmwareDevice()
    {
        LibGX2.Endpoints.DV.XX dv = new LibGX2.Endpoints.DV.XX();
        _prot.WritePacket(dv);
    }

    public override string ToString()
    {
        return String.Format("GX {0}x{1} FW:{2} Serial:{3}", Width, Height, Device.FWRev,Device.SerialNumber);
    }

}
