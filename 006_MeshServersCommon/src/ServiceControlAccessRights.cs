/*
 * Windows service control manager access rights as bit flags, one bit per right.
 * SC_MANAGER_ALL_ACCESS, 0xF003F, is 0xF0000 plus the six low bits 0x3F.
 */
using System;

namespace MeshServersCommon
{
    [Flags]
    internal enum ServiceControlAccessRights
    {
        SC_MANAGER_CONNECT = 0x0001,
        SC_MANAGER_CREATE_SERVICE = 0x0002,
        SC_MANAGER_ENUMERATE_SERVICE = 0x0004,
        SC_MANAGER_LOCK = 0x0008,
        SC_MANAGER_QUERY_LOCK_STATUS = 0x0010,
        SC_MANAGER_MODIFY_BOOT_CONFIG = 0x0020,
        SC_MANAGER_ALL_ACCESS = 0xF003F
    }
}
