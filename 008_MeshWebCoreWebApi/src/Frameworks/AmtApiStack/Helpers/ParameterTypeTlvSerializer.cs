/*
 * Serializes a parameter TLV into bytes: two bytes of vendor id, two bytes of parameter type id, a
 * four-byte length, then the raw value bytes. Every number is written little-endian, whatever the
 * host byte order. The public TlvParamArrayFrom* methods turn a string, uint, ushort or byte into
 * value bytes. The private generators then wrap those bytes in a ParameterTypeTlv carrying the
 * fixed vendor id and pass it to ParamTypeTlvToByteArray. The class holds no mutable state.
 */
using System;
using System.Collections.Generic;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers
{
    public class ParameterTypeTlvSerializer : IParameterTypeTlvSerializer
    {
        /// <summary>
        /// Vendor id stamped into every TLV built by the two private generators; callers of the
        /// TlvParamArrayFrom* methods cannot choose another.
        /// </summary>
        private const ushort UlongElementVendorId = 32902;

        public byte[] ParamTypeTlvToByteArray(ParameterTypeTlv paramTlv)
        {
            var paramTlvByteArray = new List<byte>();
            // A null TLV yields an empty array rather than an exception, so a caller appending the
            // result adds zero bytes.
            if (paramTlv == null)
            {
                return paramTlvByteArray.ToArray();
            }
            paramTlvByteArray.AddRange(ParamTypeToByteArray(paramTlv.ParameterTlv));
            // Example: a ushort value 0x0102 gives Value bytes 02 01 and Length 2, so the output
            // is the 4 header bytes, then 02 00 00 00, then 02 01, ten bytes in all.
            paramTlvByteArray.AddRange(ConvertFromUintToByteArray(paramTlv.Length));
            paramTlvByteArray.AddRange(paramTlv.Value);

            return paramTlvByteArray.ToArray();
        }

        private byte[] ParamTypeToByteArray(ParameterTlv paramTlv)
        {
            var paramTlvByteArray = new List<byte>();
            paramTlvByteArray.AddRange(ConvertFromUshortToByteArray(paramTlv.VendorId));
            paramTlvByteArray.AddRange(
                ConvertFromUshortToByteArray((ushort) paramTlv.ParameterTypeId));
            return paramTlvByteArray.ToArray();
        }

        public byte[] ConvertFromUintToByteArray(uint value)
        {
            var byteArrayValue = BitConverter.GetBytes(value);
            // GetBytes returns host order, and reversing only on big-endian hosts makes the result
            // little-endian everywhere. The array comes fresh from GetBytes, so the in-place
            // reverse touches no caller's data.
            return ReverseIfBigEndian(byteArrayValue);
        }

        private byte[] ConvertFromUshortToByteArray(ushort value)
        {
            var byteArrayValue = BitConverter.GetBytes(value);
            return ReverseIfBigEndian(byteArrayValue);
        }

        private static byte[] ConvertFromByteToByteArray(byte value)
        {
            return new[] {value};
        }

        private byte[] ReverseIfBigEndian(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        public byte[] ConvertFromStringToByteArray(string value)
        {
            if(value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // ASCII encoding writes one byte per character, and characters outside ASCII become
            // '?' bytes. An empty string gives an empty value with length 0.
            return System.Text.Encoding.ASCII.GetBytes(value);
        }

        public byte[] TlvParamArrayFromStringValue(string platformEraseString, ParameterTlv.ParameterTypeIds paramTypeId)
        {
            var ssdElementByteArray = ConvertFromStringToByteArray(platformEraseString);
            return GenerateTlvParamArray(paramTypeId, ssdElementByteArray);
        }

        public byte[] TlvParamArrayFromUintValue(uint platformEraseUint, ParameterTlv.ParameterTypeIds paramTypeId)
        {
            var ssdElementByteArray = ConvertFromUintToByteArray(platformEraseUint);
            return GenerateTlvParamArray(paramTypeId, ssdElementByteArray);
        }

        public byte[] TlvParamArrayFromUshortValue(ushort platformEraseUshort, ParameterTlv.ParameterTypeIds paramTypeId)
        {
            var ssdElementByteArray = ConvertFromUshortToByteArray(platformEraseUshort);
            return GenerateTlvParamArray(paramTypeId, ssdElementByteArray);
        }

        public byte[] TlvParamArrayFromValues(uint length, uint value, ParameterTlv.ParameterTypeIds paramTypeId)
        {
            var ssdElementByteArray = ConvertFromUintToByteArray(value);
            // Unlike the other builders, the length field here is the caller's value as given,
            // while the value is always the four bytes of the uint; nothing checks that they
            // agree.
            return GenerateTlvParamArrayFromValues(paramTypeId, ssdElementByteArray, length);
        }

        public byte[] TlvParamArrayFromByteValue(byte platformEraseByte, ParameterTlv.ParameterTypeIds paramTypeId)
        {
            var ssdElementByteArray = ConvertFromByteToByteArray(platformEraseByte);
            return GenerateTlvParamArray(paramTypeId, ssdElementByteArray);
        }

        private byte[] GenerateTlvParamArrayFromValues(ParameterTlv.ParameterTypeIds paramTypeId, byte[] uintElementByteArray, uint length)
        {
            var ssdTypeTlv = new ParameterTypeTlv
            {
                ParameterTlv = new ParameterTlv
                {
                    ParameterTypeId = paramTypeId,
                    VendorId = UlongElementVendorId
                },
                Length = length,
                Value = uintElementByteArray
            };
            return ParamTypeTlvToByteArray(ssdTypeTlv);
        }

        private byte[] GenerateTlvParamArray(ParameterTlv.ParameterTypeIds paramTypeId, byte[] rpeElementByteArray)
        {
            var ssdTypeTlv = new ParameterTypeTlv
            {
                ParameterTlv = new ParameterTlv
                {
                    ParameterTypeId = paramTypeId,
                    VendorId = UlongElementVendorId
                },
                Length = (uint)rpeElementByteArray.Length,
                Value = rpeElementByteArray
            };
            return ParamTypeTlvToByteArray(ssdTypeTlv);
        }
    }
}
