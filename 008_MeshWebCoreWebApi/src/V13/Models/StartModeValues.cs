/*
 * EnumMember gives each member a string form equal to its number, so serializers that honour it
 * write IderSetGracefully as "1".
 */
using System.Runtime.Serialization;

namespace MeshWebCore.WebApi.V13.Models
{
    public enum StartModeValues
    {
        [EnumMember(Value = "0")]
        IderSetOnReset = 0,
        [EnumMember(Value = "1")]
        IderSetGracefully = 1,
        [EnumMember(Value = "2")]
        IderSetImmediately = 2
    }
}
