/*
 * Holds one GX packet as nullable header fields plus a payload, with null meaning a field is
 * unset. Subclasses preset endpoint and command in their constructors, and CheckID and
 * CheckDataLengthAtleast validate a packet before its payload is read. ToString dumps every field
 * in hex, and Copy transfers header and payload into another instance.
 */
using LibGX2;
using System;
using System.Text;

namespace LibGX2
{

    public class GXPacket
    {
        public virtual void PrepareData()
        {
        }

        #region Properties
        protected byte? _Version = null;
        public byte? Version { get => _Version; set => _Version = value; }

        protected ulong? _SourceAddress = null;
        public ulong? SourceAddress { get => _SourceAddress; set => _SourceAddress = value; }

        protected ulong? _DestinationAddress = null;
        public ulong? DestinationAddress { get => _DestinationAddress; set => _DestinationAddress = value; }

        protected ushort? _Endpoint = null;
        public ushort? EndPoint { get => _Endpoint; set => _Endpoint = value; }

        protected ushort? _Command = null;
        public ushort? Command { get => _Command; set => _Command = value; }

        protected uint? _DataLength = null;
        public uint? DataLength { get => _DataLength; set => _DataLength = value; }

        protected ushort? _TransactionID = null;
        public ushort? TransactionID { get => _TransactionID; set => _TransactionID = value; }

        protected ushort? _HeaderChecksum = null;
        public ushort? HeaderChecksum { get => _HeaderChecksum; set => _HeaderChecksum = value; }

        protected ushort? _DataChecksum = null;
        public ushort? DataChecksum { get => _DataChecksum; set => _DataChecksum = value; }

        private byte[] _Data = null;
        public byte[] Data
        {
            get => _Data;
            // Assigning an array also sets DataLength to its byte count, e.g. a 12-byte array
            // gives 12; assigning null leaves the previous DataLength unchanged.
            set
            {
                _Data = value;
                if (_Data != null)
                {
                    _DataLength = (uint)(_Data.Length);
                }
            }
        }

        protected eReturnStatus? _ReturnStatus = null;
        public eReturnStatus? ReturnStatus { get => _ReturnStatus; set => _ReturnStatus = value; }

        protected ushort? _RecievedStatus = null;
        public ushort? RecievedStatus { get => _RecievedStatus; set => _RecievedStatus = value; }

        /// <summary>
        /// True when either CRC flag is set; the non-short-circuit | on bools gives the same result
        /// as ||.
        /// </summary>
        public bool HasSecondHeader { get => WantHeaderCRC | WantDataCRC; }
        public bool WantHeaderCRC = false;
        public bool WantDataCRC = false;
        #endregion
        #region Construction
        public GXPacket()
        {

        }

        public GXPacket(byte[] data)
        {

        }
        #endregion

        #region methods
        /// <summary>
        /// Throws unless endpoint and command equal the given codes. The comparison is lifted over
        /// the nullable fields, so an unset field compares unequal and also throws: endpoint 0x12
        /// checked against 0x12 passes, null against 0x12 throws.
        /// </summary>
        public void CheckID(int Endpoint, int Command)
        {

            if ((_Endpoint != Endpoint) || (_Command != Command))
                throw new ArgumentException("Incompatilbe GX Packet");
        }
        /// <summary>
        /// The length is read from the array itself, not from DataLength, so Data must be set
        /// before this is called.
        /// </summary>
        public void CheckDataLengthAtleast(int length)
        {
            if (_Data.Length < length) throw new ArgumentException("Not enough Data");
        }
        #endregion
        #region I/O
        /// <summary>
        /// Each header field is printed in lowercase hex, and the payload as two-digit hex bytes
        /// with no separator; an unset field prints nothing after its colon, and a null payload
        /// prints only the label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder lRet = new StringBuilder();
            lRet.Append(String.Format("_Command :{0:x}\n",_Command));
            lRet.Append(String.Format("_DataChecksum :{0:x}\n", _DataChecksum));
            lRet.Append(String.Format("_DataLength :{0:x}\n", _DataLength));
            lRet.Append(String.Format("_DestinationAddress :{0:x}\n", _DestinationAddress));
            lRet.Append(String.Format("_Endpoint :{0:x}\n", _Endpoint));
            lRet.Append(String.Format("_HeaderChecksum :{0:x}\n", _HeaderChecksum));
            lRet.Append(String.Format("_ReturnStatus :{0:x}\n", _ReturnStatus));
            lRet.Append(String.Format("_SourceAddress      :{0:x}\n", _SourceAddress));
            lRet.Append(String.Format("_Destinationaddress :{0:x}\n", _DestinationAddress));
            lRet.Append(String.Format("_TransactionID :{0:x}\n", _TransactionID));
            lRet.Append(String.Format("_Version :{0:x}\n", _Version));
            lRet.Append("Data : ");
            if (_Data != null)
            {
                for (int i = 0; i < _Data.Length; i++)
                {
                    lRet.Append(String.Format("{0:x2}", Data[i]));
                }
            }
            lRet.Append("\n");

            return lRet.ToString();
        }
        #endregion
        /// <summary>
        /// Writes the backing fields directly, so the Data setter does not run. The payload array
        /// is shared, not cloned, so byte changes show in both packets; RecievedStatus and the two
        /// CRC flags are not copied.
        /// </summary>
        public void Copy(GXPacket target)
        {
            target._Command = _Command;
            target._DataChecksum = _DataChecksum;
            target._DataLength = _DataLength;
            target._Data = _Data;
            target._DestinationAddress = _DestinationAddress;
            target._Endpoint = _Endpoint;
            target._HeaderChecksum = _HeaderChecksum;
            target._ReturnStatus = _ReturnStatus;
            target._SourceAddress = _SourceAddress;
            target._TransactionID = _TransactionID;
            target._Version = _Version;
        }
    }
}
